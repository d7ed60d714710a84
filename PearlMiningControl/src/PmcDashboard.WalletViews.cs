/*
 * Builds and runs the wallet page of the dashboard form. A header holds the title, the back
 * button, a settings shortcut and the network picker. Below it, a body stacks named views that are
 * registered in walletViews and switched by ShowWalletView. The Main view shows the balance, four
 * action tiles, an address field and an activity list, and LayoutWalletHome repositions them on
 * resize. Rows of the walletHistory grid become clickable transaction cards, either in one tall
 * list or four per page. Balance and fiat text come from SetWalletDisplayBalance and
 * RenderWalletPrice, which share displayedWalletBalance and marketState.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

public partial class PmcDashboard : Form, IBelterelWindowFrame
{
    /// <summary>
    /// Compact-mode renderer: shows at most four history rows per page as cards and updates the
    /// pager label and buttons. It does nothing unless walletCompact is set.
    /// </summary>
    void RenderPagedActivity()
    {
        if (!walletCompact) return;
        // Each old card is removed and disposed before new ones are added, so every render starts
        // from an empty panel.
        foreach (Control child in Children(walletActivity)) { walletActivity.Controls.Remove(child); child.Dispose(); }
        // Ceiling division into pages of four. For example, 9 rows gives (9+3)/4 = 3 pages, while
        // 0 rows gives 0, which Math.Max lifts to 1 so the label reads "1 / 1".
        int total = Math.Max(1, (walletHistory.Rows.Count + 3) / 4);
        // Clamps the current page after the rows shrink. Page 5 with 3 pages becomes page 2, and a
        // negative page becomes 0.
        activityPage = Math.Max(0, Math.Min(total - 1, activityPage));
        // Row range of the page. With 9 rows, page 1 covers indexes 4 to 7, and page 2 covers only
        // index 8.
        for (int i = activityPage * 4; i < Math.Min(walletHistory.Rows.Count, activityPage * 4 + 4); i++)
        {
            DataGridViewRow row = walletHistory.Rows[i];
            // Column 3 holds the transaction ID, matching the column order added in
            // ConfigureWalletHistory.
            string id = Convert.ToString(row.Cells[3].Value);
            PmcTransactionCard card = new PmcTransactionCard(Convert.ToString(row.Cells[0].Value), Convert.ToString(row.Cells[1].Value), Convert.ToString(row.Cells[2].Value), id);
            // i % 4 is the card's slot within the page, so every page stacks its cards from the
            // top.
            card.Bounds = new Rectangle(0, (i % 4) * U(88), Math.Max(U(10), walletActivity.Width), U(76));
            card.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // id is declared inside the loop, so each click handler keeps its own transaction ID.
            card.Click += delegate { OpenWalletExplorer(id, true); };
            walletActivity.Controls.Add(card);
        }
        if (walletHistory.Rows.Count == 0) PageText(walletActivity, "No transactions yet", 20, 25, 700, 40, 14);
        // The pager controls may not exist, so they are only updated when the label is set.
        // Previous is disabled on the first page and Next on the last.
        if (activityPageLabel != null)
        {
            activityPageLabel.Text = (activityPage + 1) + " / " + total;
            activityPrevious.Enabled = activityPage > 0;
            activityNext.Enabled = activityPage < total - 1;
        }
    }
    /// <summary>
    /// A null setting falls back to 60, and the result is clamped to 1–1440 minutes, so 0 becomes 1
    /// and 5000 becomes 1440.
    /// </summary>
    int PriceRefreshMinutes { get { return Math.Max(1, Math.Min(1440, (int)(N(settings, "PriceRefreshMinutes") ?? 60))); } }
    void BuildWalletNativeLayout()
    {
        // Creates the whole wallet page: the header, the body views and their event wiring. It
        // also loads cached market data before the first price render.
        Panel root = NewPage("Wallet");
        root.AutoScroll = false;
        Panel header = new Panel(); header.Dock = DockStyle.Top; header.Height = 94; root.Controls.Add(header);
        walletViewTitle = Label("Main", 19, Ink); walletViewTitle.SetBounds(380, 8, 175, 34);
        // Keeps the title centred when the header resizes. A 935-wide header with the 175-wide
        // title puts its Left at 380.
        header.Resize += delegate { walletViewTitle.Left = (header.ClientSize.Width - walletViewTitle.Width) / 2; };
        walletViewTitle.TextAlign = ContentAlignment.MiddleCenter;
        header.Controls.Add(walletViewTitle);
        walletBack = Button("‹ Back", Paper, Green); walletBack.SetBounds(0, 8, 110, 34);
        walletBack.Click += delegate { WalletBack(); };
        walletBack.Visible = false;
        header.Controls.Add(walletBack);
        walletSetupShortcut = Button("Wallet settings", Paper, Green); walletSetupShortcut.SetBounds(0, 8, 165, 34);
        walletSetupShortcut.Click += delegate { ShowWalletView("Settings"); };
        header.Controls.Add(walletSetupShortcut);
        walletNetwork.Items.AddRange(new object[] { "Pearl Mainnet", "Pearl Testnet 2" });
        walletNetwork.SetBounds(710, 10, 220, 32); walletNetwork.Anchor = AnchorStyles.Top | AnchorStyles.Right; header.Controls.Add(walletNetwork);
        // The index is set before the SelectedIndexChanged handler is attached further down, so
        // this first selection does not trigger the network reset.
        walletNetwork.SelectedIndex = 0;
        walletMessage = Label("Your existing address is view-only until its recovery phrase is restored locally.", 9, Muted);
        walletMessage.SetBounds(0, 51, 930, 37); walletMessage.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        header.Controls.Add(walletMessage);

        // BringToFront on the Fill-docked body makes it dock last, so it takes the space left
        // below the top-docked header.
        walletBody.Dock = DockStyle.Fill; root.Controls.Add(walletBody); walletBody.BringToFront();
        Panel main = WalletView("Main");
        // Fixed starting size. In non-compact mode LayoutWalletHome later resizes this panel to
        // the view width and the activity height.
        walletHomeContent = new Panel(); walletHomeContent.Width = 935; walletHomeContent.Height = 850; walletHomeContent.BackColor = Paper;
        main.Controls.Add(walletHomeContent);
        Panel home = walletHomeContent;
        Label caption = PageText(home, "Address balance", 0, 6, 935, 27, 12); walletBalanceCaption = caption;
        walletBalanceCaption.TextAlign = ContentAlignment.MiddleCenter;
        walletBalance = PageText(home, "— PRL", 0, 38, 935, 62, 34); walletBalance.Font = PmcTypography.Make(34F, System.Drawing.FontStyle.Bold);
        walletBalance.TextAlign = ContentAlignment.MiddleCenter;
        walletFiat = PageText(home, "Approximate value", 0, 105, 935, 23, 11); walletFiat.ForeColor = Muted;
        walletFiat.TextAlign = ContentAlignment.MiddleCenter;
        walletPriceStatus = PageText(home, "", 0, 132, 935, 17, 8); walletPriceStatus.ForeColor = Muted;
        walletPriceStatus.TextAlign = ContentAlignment.MiddleCenter;
        walletSync = PageText(home, "Local wallet closed", 0, 153, 935, 20, 9); walletSync.ForeColor = Muted;
        walletSync.TextAlign = ContentAlignment.MiddleCenter;
        foreach (Label label in new[] { caption, walletBalance, walletFiat, walletSync, walletPriceStatus }) label.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        TableLayoutPanel actions = new TableLayoutPanel();
        // These bounds are only a starting point, because LayoutWalletHome overwrites them in
        // non-compact mode.
        actions.Location = new Point(96, 182); actions.Size = new Size(743, 224); actions.ColumnCount = 2; actions.RowCount = 2;
        actions.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50F)); actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        AddWalletTile(actions, "Send", "send", 0, 0, delegate { ShowWalletView("Send"); });
        AddWalletTile(actions, "Receive", "receive", 1, 0, delegate { ShowWalletView("Receive"); });
        AddWalletTile(actions, "Password", "password", 0, 1, delegate { ShowWalletView("Password"); });
        // Unlike the other tiles, Lock acts at once instead of opening a view.
        AddWalletTile(actions, "Lock", "lock", 1, 1, delegate { LockLocalWallet(); });
        home.Controls.Add(actions); walletActions = actions;
        walletHomeAddress.Value = InitialWatchAddress; home.Controls.Add(walletHomeAddress);
        activityHeading = PageText(home, "Activity", 0, 455, 240, 29, 14);
        // Refresh reads the local wallet's history while a wallet is running, and otherwise falls
        // back to the explorer history.
        activityRefresh = WalletButton(home, "Refresh", 660, 452, 100, delegate { if (wallet != null && wallet.Running) ReadLocalHistory(); else ReadExplorerHistory(); });
        activityExplorer = WalletButton(home, "Explorer", 794, 452, 110, delegate { OpenWalletExplorer(receiveAddress.Text, false); });
        activityRefresh.BackColor = activityExplorer.BackColor = Paper; activityRefresh.ForeColor = activityExplorer.ForeColor = Green;
        // Must run before any card rendering, since the cards read grid cells by column index.
        ConfigureWalletHistory(home, 0, 497, 935, 200);
        explorerBalance = PageText(home, "Explorer history has not been loaded.", 0, 711, 935, 36, 8);
        main.Resize += delegate { LayoutWalletHome(); };
        // The sub-views are built before the receiveAddress handler below is attached. The home
        // address therefore gets its first value directly, not through that handler.
        BuildWalletReceive(); BuildWalletSend(); BuildWalletPassword(); BuildWalletSettings();
        receiveAddress.TextChanged += delegate { walletHomeAddress.Value = receiveAddress.Text; };
        walletNetwork.SelectedIndexChanged += delegate {
            // changingWalletNetwork stops re-entry while this handler itself resets the selection.
            if (changingWalletNetwork) return;
            // While the wallet is busy, the picker reverts to the open wallet's network (index 1
            // for testnet2, otherwise 0) instead of switching.
            if (walletBusy) { changingWalletNetwork = true; walletNetwork.SelectedIndex = wallet != null && wallet.Network == "testnet2" ? 1 : 0; changingWalletNetwork = false; return; }
            // A network switch closes the open wallet, clears the PIN session and resets the send,
            // balance and history display, so nothing from the old network stays visible.
            if (wallet != null) { wallet.Dispose(); wallet = null; }
            if (appPin != null) appPin.ClearSession();
            displayedWalletBalance = null; ResetSendState();
            walletBalance.Text = "— PRL"; walletSync.Text = "Local wallet closed"; walletHistory.Rows.Clear(); RenderWalletActivity();
            // The watch address is only restored for a legacy wallet on mainnet. Every other case
            // starts with an empty receive address.
            receiveAddress.Text = WalletNetworkName == "mainnet" && SelectedWallet != null && SelectedWallet.Legacy ? InitialWatchAddress : "";
            walletMessage.Text = "Selected " + WalletNetworkName + ". Wallets are kept separate by network.";
            lastExplorerRead = DateTime.MinValue; RenderWalletPrice();
            ShowWalletView("Main");
        };
        // Cached market state is loaded and walletLayoutReady is set before the first price render
        // and the switch to Main.
        marketClient = new PmcMarketClient(null, null, null); marketState = marketClient.Cached(); walletLayoutReady = true; RenderWalletPrice();
        ShowWalletView("Main"); LayoutWalletHome();
        // The open wallet is disposed when the form closes.
        FormClosed += delegate { if (wallet != null) wallet.Dispose(); };
    }
    Panel WalletView(string name)
    {
        // Creates a fill-docked view and registers it under name, replacing any view already
        // stored under that key, then adds it to the body.
        PmcPagePanel view = new PmcPagePanel(); view.Dock = DockStyle.Fill; view.AutoScroll = false; view.BackColor = Paper; walletViews[name] = view; walletBody.Controls.Add(view); return view;
    }
    void ShowWalletView(string name)
    {
        // Only the named view stays visible, and its scroll is reset to the top. An unregistered
        // name throws from the dictionary indexer.
        foreach (var pair in walletViews) pair.Value.Visible = pair.Key == name; walletViews[name].BringToFront(); walletViews[name].AutoScrollPosition = new Point(0, 0);
        walletViewTitle.Text = name == "Settings" ? "Wallet settings" : name == "Main" ? SelectedWalletName : name;
        // On Main, the back button leads to the wallet list, and it is hidden on the Wallets view
        // itself. The settings shortcut shows only on Main.
        walletBack.Text = name == "Main" ? "‹ Wallets" : "‹ Back"; walletBack.Visible = name != "Wallets"; walletSetupShortcut.Visible = name == "Main";
        // Some views refresh their content each time they are shown: Send recomputes controls and
        // fees, Receive regenerates the QR code, and Wallets redraws the selector.
        if (name == "Send") { UpdateSendControls(); RefreshSendFees(); }
        if (name == "Receive") RefreshReceiveQr();
        if (name == "Wallets") RenderWalletSelector();
        if (name == "Send") RenderRecipientCards();
        if (name == "Activity" && WalletOpen) ReadLocalHistory();
    }
    void AddWalletTile(TableLayoutPanel table, string title, string icon, int column, int row, Action action)
    {
        WalletActionTile tile = new WalletActionTile(title, icon); tile.Dock = DockStyle.Fill; tile.Margin = new Padding(8);
        // An exception from a tile action is shown in the header message instead of propagating
        // out of the click event.
        tile.Click += delegate { try { action(); } catch (Exception ex) { walletMessage.Text = ex.Message; } };
        table.Controls.Add(tile, column, row); walletButtons.Add(tile);
    }

    void ConfigureWalletHistory(Panel page, int x, int y, int width, int height)
    {
        walletHistory.SetBounds(x, y, width, height); walletHistory.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        walletHistory.ReadOnly = true; walletHistory.AllowUserToAddRows = false; walletHistory.AllowUserToDeleteRows = false;
        walletHistory.RowHeadersVisible = false; walletHistory.SelectionMode = DataGridViewSelectionMode.FullRowSelect; walletHistory.MultiSelect = false;
        walletHistory.BackgroundColor = Color.White; walletHistory.BorderStyle = BorderStyle.None; walletHistory.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal; walletHistory.GridColor = Line;
        walletHistory.EnableHeadersVisualStyles = false;
        walletHistory.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(232, 246, 238); walletHistory.ColumnHeadersDefaultCellStyle.ForeColor = Ink;
        walletHistory.ColumnHeadersHeight = 32; walletHistory.RowTemplate.Height = 32;
        walletHistory.DefaultCellStyle.Font = PmcTypography.Make(9F); walletHistory.DefaultCellStyle.SelectionBackColor = Color.FromArgb(225, 244, 234); walletHistory.DefaultCellStyle.SelectionForeColor = Ink;
        walletHistory.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(247, 251, 248);
        // The column order (time, amount, confirmations, txid, view) is relied on by index in both
        // card renderers.
        walletHistory.Columns.Add("time", "Time"); walletHistory.Columns.Add("amount", "Amount / net PRL"); walletHistory.Columns.Add("confirmations", "Confirmations"); walletHistory.Columns.Add("txid", "Transaction ID"); walletHistory.Columns.Add("view", "View");
        // The activity panel starts 90 high. RenderWalletActivity resizes it to fit the cards.
        walletActivity.SetBounds(x, y, width, 90); page.Controls.Add(walletActivity);
        RenderWalletActivity();
    }

    void RenderWalletActivity()
    {
        // Compact mode hands off to the paged renderer. Otherwise every history row is shown in
        // one growing list.
        if (walletCompact) { RenderPagedActivity(); return; }
        // The children are copied before Clear and disposed afterwards, so the Controls collection
        // is not changed while it is being enumerated.
        List<Control> old = new List<Control>(); foreach (Control child in walletActivity.Controls) old.Add(child); walletActivity.Controls.Clear(); foreach (Control child in old) child.Dispose();
        int y = 0;
        foreach (DataGridViewRow row in walletHistory.Rows)
        {
            string id = Convert.ToString(row.Cells[3].Value);
            PmcTransactionCard card = new PmcTransactionCard(Convert.ToString(row.Cells[0].Value), Convert.ToString(row.Cells[1].Value), Convert.ToString(row.Cells[2].Value), id);
            // Cards are 76 high on an 88 step, which leaves a 12-pixel gap. Three rows end with y
            // = 264.
            card.Bounds = new Rectangle(0, y, Math.Max(10, walletActivity.Width), 76); card.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            card.Click += delegate { OpenWalletExplorer(id, true); };
            walletActivity.Controls.Add(card); y += 88;
        }
        // y stays 0 only when the grid has no rows, so an empty placeholder is shown instead.
        if (y == 0) { Label empty = Label("Your transactions will appear here", 10, Muted); empty.SetBounds(0, 18, walletActivity.Width, 40); empty.TextAlign = ContentAlignment.MiddleCenter; walletActivity.Controls.Add(empty); }
        // The list is never shorter than 80. Relayout follows because the controls below the list
        // depend on its height.
        walletActivity.Height = Math.Max(80, y); LayoutWalletHome();
    }
    void LayoutWalletHome()
    {
        if (walletCompact) { LayoutCompactWalletHome(); return; }
        Panel main;
        // arrangingWalletHome blocks re-entry, since setting bounds here can raise the Resize
        // events that call this method again. The method also returns early until the Main view
        // and the action tiles exist.
        if (arrangingWalletHome || !walletViews.TryGetValue("Main", out main) || walletActions == null) return;
        arrangingWalletHome = true;
        try
        {
            Panel page = walletHomeContent; page.Width = Math.Max(280, main.ClientSize.Width);
            // The content width is clamped to 240–700 and centred. A 1000-wide page gives width
            // 700 and x 150, while a 280-wide page gives width 240 and x 20.
            int width = Math.Max(240, Math.Min(700, page.Width - 40)), x = Math.Max(0, (page.Width - width) / 2);
            foreach (Label label in new[] { walletBalanceCaption, walletBalance, walletFiat, walletSync, walletPriceStatus }) if (label != null) { label.Left = 0; label.Width = page.Width; }
            // The tile grid extends 8 pixels past the column on each side, matching the tiles'
            // 8-pixel margins so the tile faces line up with the other controls.
            walletActions.SetBounds(x - 8, 182, width + 16, 244);
            walletHomeAddress.SetBounds(x, 436, width, 38);
            activityHeading.SetBounds(x, 484, Math.Max(80, width - 230), 32);
            // Refresh and Explorer are right-aligned to the end of the content column.
            activityRefresh.SetBounds(x + width - 216, 482, 98, 35); activityExplorer.SetBounds(x + width - 110, 482, 110, 35);
            walletActivity.SetBounds(x, 533, width, walletActivity.Height);
            // explorerBalance is only positioned while it is still a child of this page.
            if (explorerBalance != null && explorerBalance.Parent == page) explorerBalance.SetBounds(x, 533 + walletActivity.Height + 12, width, 60);
            // The page height follows the activity list, leaving 90 pixels below it.
            page.Height = 533 + walletActivity.Height + 90;
        }
        finally { arrangingWalletHome = false; }
    }

    void BuildWalletReceive()
    {
        Panel page = WalletView("Receive");
        Panel center = new Panel(); center.Size = new Size(700, 470); page.Controls.Add(center);
        receiveQr.SizeMode = PictureBoxSizeMode.Zoom; receiveQr.BackColor = Color.White; receiveQr.AccessibleName = "Receiving address QR code generated locally";
        center.Controls.Add(receiveQr);
        center.Controls.Add(receiveDisplay);
        // The raw address box stays hidden and masked. The QR image and receiveDisplay are the
        // visible representation.
        receiveAddress.Text = InitialWatchAddress; receiveAddress.Visible = false; receiveAddress.ReadOnly = true; receiveAddress.UseSystemPasswordChar = true;
        receiveAddress.Tag = "MaskAddress";
        // Every address change regenerates the QR code, including changes made by a network
        // switch.
        receiveAddress.TextChanged += delegate { RefreshReceiveQr(); };
        RefreshReceiveQr();
    }

    void BuildWalletSend()
    {
        Panel page = WalletView("Send"); Panel content = new Panel(); content.Location = new Point(100, 8); content.Size = new Size(640, 1020); page.Controls.Add(content);
        // Keeps the 640-wide form centred, with at least a 10-pixel left margin.
        page.Resize += delegate { content.Left = Math.Max(10, (page.ClientSize.Width - content.Width) / 2); };

        PmcCard from = new PmcCard(); from.Bounds = new Rectangle(0, 8, 640, 90); content.Controls.Add(from);
        PageText(from, "From wallet", 20, 16, 240, 24, 10);
        sendBalanceCaption = PageText(from, "Local wallet closed", 280, 16, 340, 24, 11); sendBalanceCaption.TextAlign = ContentAlignment.MiddleRight;
        PageText(from, "Balance", 20, 49, 200, 24, 10); sendBalanceValue = PageText(from, "— PRL", 260, 49, 360, 25, 12); sendBalanceValue.TextAlign = ContentAlignment.MiddleRight;
        openSendWallet = WalletButton(content, "Open local wallet", 0, 111, 220, delegate { OpenLocalWallet(); });
        PageText(content, "Amount (PRL)", 0, 165, 620, 27, 11);
        // The amount allows 0 to 100,000,000 PRL with 8 decimal places, and each step adds 0.01.
        sendAmount.SetBounds(0, 200, 640, 50); sendAmount.Font = PmcTypography.Make(15F); sendAmount.Minimum = 0; sendAmount.Maximum = 100000000; sendAmount.DecimalPlaces = 8; sendAmount.Increment = new decimal(1, 0, 0, false, 2); content.Controls.Add(sendAmount);
        // Unless choosingAmount is set, any change clears selectedFraction, so a typed amount is
        // no longer tied to a percentage shortcut.
        sendAmount.ValueChanged += delegate { if (!choosingAmount) selectedFraction = 0; UpdateSendControls(); };
        spendableCaption = PageText(content, "Open your local wallet to load spendable funds.", 0, 261, 640, 44, 9); spendableCaption.ForeColor = Muted;
        string[] shortcuts = new string[] { "25%", "50%", "75%", "MAX", "Custom" };
        for (int i = 0; i < shortcuts.Length; i++)
        {
            // index is copied per iteration so each button's delegate keeps its own position.
            int index = i; Button shortcut = WalletButton(content, shortcuts[i], i * 130, 315, 120, delegate
                {
                    // The first four buttons map to fractions 0.25, 0.5, 0.75 and 1 (MAX). The
                    // fifth button uses the custom amount.
                    if (index < 4) ChooseAmount(new decimal[] { new decimal(25, 0, 0, false, 2), new decimal(5, 0, 0, false, 1), new decimal(75, 0, 0, false, 2), new decimal(1) }[index]);
                    else UseCustomAmount(false);
                });
            shortcut.BackColor = Color.White; shortcut.ForeColor = Green; amountShortcuts.Add(shortcut);
        }
        Button replace = WalletButton(content, "Replace saved custom amount", 315, 362, 325, delegate { UseCustomAmount(true); });
        replace.BackColor = Paper; replace.ForeColor = Green;

        PageText(content, "Recipient address", 0, 417, 620, 27, 11);
        sendRecipient.SetBounds(0, 452, 640, 50); sendRecipient.Font = PmcTypography.Make(12F); content.Controls.Add(sendRecipient);
        sendRecipient.TextChanged += delegate { UpdateSendControls(); };

        PageText(content, "Transaction fee", 0, 536, 620, 28, 12);
        PmcCard fees = new PmcCard(); fees.Bounds = new Rectangle(0, 575, 640, 215); content.Controls.Add(fees);
        string[] labels = new string[] { "Fast · ~1 block", "Medium · recommended", "Slow · ~25 blocks" };
        // Fee choice buttons map to indexes 0 (fast), 1 (medium) and 2 (slow). Each one copies its
        // own index for the delegate.
        for (int i = 0; i < 3; i++) { int index = i; Button choice = WalletButton(fees, labels[i], 16 + i * 208, 16, 196, delegate { ChooseFee(index); }); choice.Height = 65; feeChoices.Add(choice); }
        PageText(fees, "PRL per kB", 20, 104, 220, 30, 11); sendFee.SetBounds(292, 98, 325, 42);
        // The fee rate ranges from 0.00001 to 0.1 PRL per kB in steps of 0.00001, starting at
        // 0.0001.
        sendFee.Minimum = new decimal(1, 0, 0, false, 5); sendFee.Maximum = new decimal(1, 0, 0, false, 1); sendFee.DecimalPlaces = 8; sendFee.Increment = new decimal(1, 0, 0, false, 5); sendFee.Value = new decimal(1, 0, 0, false, 4); fees.Controls.Add(sendFee);
        // While a fraction shortcut is active, a fee change reapplies that fraction before the
        // controls update.
        sendFee.ValueChanged += delegate { if (selectedFraction > 0) ChooseAmount(selectedFraction); UpdateSendControls(); };
        feeEstimateCaption = PageText(fees, "Fetching network fee estimates…", 20, 155, 600, 44, 9); feeEstimateCaption.ForeColor = Muted;

        reviewSend = WalletButton(content, "Review transaction  →", 0, 815, 640, delegate { ReviewWalletSend(); }); reviewSend.Height = 48;
        Button resolve = WalletButton(content, "Check unresolved send", 0, 884, 300, delegate { ResolvePendingSend(); }); resolve.BackColor = Paper; resolve.ForeColor = Green;
        sendResult = PageText(content, "Review and approve locally. No payment is made by selecting an amount or fee.", 0, 941, 640, 70, 10);
        // Medium (index 1) is the default fee choice.
        ChooseFee(1); UpdateSendControls();
    }

    void BuildWalletPassword()
    {
        Panel page = WalletView("Password"); PageText(page, "Change wallet password", 90, 35, 755, 36, 17); PageText(page, "This changes the password for this app’s local encrypted wallet database. Existing backup files retain their original passwords.", 90, 98, 755, 65, 10);
        WalletButton(page, "Change password", 90, 202, 260, delegate { ChangeLocalWalletPassword(); });
        WalletButton(page, "Lock spending keys", 370, 202, 260, delegate { LockLocalWallet(); }); PageText(page, "The password is entered locally and is not saved in mining settings or sent to the explorer or price provider.", 90, 281, 755, 65, 10);
    }

    void BuildWalletSettings()
    {
        Panel page = WalletView("Settings"); PageText(page, "Local wallet", 0, 18, 900, 32, 17); PageText(page, "Restore your existing recovery phrase to keep its address, or create a separate wallet with a new recovery phrase.", 0, 65, 900, 50, 10);
        WalletButton(page, "Create wallet", 0, 134, 185, delegate { CreateOrRestoreWallet(false); });
        WalletButton(page, "Restore wallet", 200, 134, 185, delegate { CreateOrRestoreWallet(true); });
        WalletButton(page, "Open wallet", 400, 134, 185, delegate { OpenLocalWallet(); });
        WalletButton(page, "Backup", 600, 134, 185, delegate { BackupLocalWallet(); });
        PageText(page, "CoinMarketCap prices", 0, 233, 900, 34, 17); PageText(page, "API key", 0, 286, 900, 28, 11);
        // The API key is masked and tagged "HideAll".
        marketKeyInput.SetBounds(0, 326, 790, 44); marketKeyInput.UseSystemPasswordChar = true; marketKeyInput.Tag = "HideAll"; page.Controls.Add(marketKeyInput);
        PageText(page, "Refresh interval (minutes)", 0, 390, 900, 28, 11);
        // Shows the clamped setting, so an out-of-range stored value appears already limited to
        // 1–1440.
        priceRefreshMinutes.Value = PriceRefreshMinutes; priceRefreshMinutes.SetBounds(0, 428, 200, 44); page.Controls.Add(priceRefreshMinutes);
        Button save = WalletButton(page, "Save settings", 0, 495, 220, delegate { SaveMarketKey(); }); save.Height = 48;
        Button refresh = WalletButton(page, "Refresh now", 240, 495, 220, delegate { RequestMarketPrice(true); }); refresh.Height = 48;
        marketSettingsStatus = PageText(page, "", 0, 565, 900, 52, 10);
    }
    void SetWalletDisplayBalance(decimal value)
    {
        displayedWalletBalance = value;
        // "0.########" drops trailing zeros and keeps up to 8 decimals, so 1.50000000 shows "1.5
        // PRL" and 2 shows "2 PRL". The invariant culture keeps "." as the separator.
        sendBalanceValue.Text = value.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture) + " PRL";
        // The captions depend on whether a local wallet is running or only an address is being
        // watched.
        sendBalanceCaption.Text = wallet != null && wallet.Running ? "Main" : "Watched address";
        walletBalanceCaption.Text = wallet != null && wallet.Running ? "Total balance" : "Address balance";
        walletBalance.Text = value.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture) + " PRL";
        RenderWalletPrice();
    }
    void RenderWalletPrice()
    {
        if (walletFiat == null) return;
        // Testnet balances get no fiat conversion, and the price status is cleared.
        if (WalletNetworkName != "mainnet")
        {
            walletFiat.Text = "Testnet coins have no quoted fiat value";
            walletPriceStatus.Text = "";
            return;
        }
        else if (SelectedPearlPrice != null)
        {
            // With no known balance, the unit price is shown. Otherwise the balance is multiplied
            // by the price, so 2 PRL at 0.5 shows ≈ Money(1).
            walletFiat.Text = displayedWalletBalance == null ? "Pearl ≈ " + Money(SelectedPearlPrice.Value) : "≈ " + Money(displayedWalletBalance.Value * SelectedPearlPrice.Value);
            walletPriceStatus.Text = "CoinMarketCap · " + DisplayCurrency + " · price as of " + marketState.QuoteUpdatedUtc.ToLocalTime().ToString("dd MMM HH:mm") + " · " + marketState.Status;
        }
        else { walletFiat.Text = DisplayCurrency + " estimate unavailable · configure prices in Settings"; walletPriceStatus.Text = marketState == null ? "" : marketState.Status; }
        if (marketState != null)
        {
            string status = marketState.Status;
            // Status texts that begin with the cached or another-window prefixes are blanked on
            // the settings page. Other statuses are shown as they are.
            marketSettingsStatus.Text = status.StartsWith("Cached") || status.StartsWith("Using cached") || status.StartsWith("Another window") ? "" : status;
        }
    }

}
