/*
 * Builds and lays out the dashboard's Settings hub and its simple Overview page, then keeps every
 * page centred and sized as the window, the DPI or visibility changes. BuildSettingsHub and
 * BuildSimpleOverview create controls at fixed design-unit positions. ReflowSimpleOverview and
 * EnableSymmetry later move those controls, so they must run after the builders. WatchSymmetry
 * hooks resize and visibility events across the control tree. QueueSymmetry then merges bursts of
 * those events into one deferred RefreshSymmetry pass, which re-centres headers, page titles, back
 * buttons and section layouts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

public partial class PmcDashboard : Form, IBelterelWindowFrame
{
    void BuildSettingsHub()
    {
        Panel page = NewPage("Settings");
        PageText(page, "Settings", 0, 8, 900, 43, 22);
        Label intro = PageText(page, "Make Belterel yours.", 0, 63, 900, 32, 11);
        intro.ForeColor = Muted;
        Panel grid = new Panel { Location = new Point(0, 80), Size = new Size(935, 342) };
        symmetryManaged.Add(grid);
        page.Controls.Add(grid);
        // Lays the tiles out two per row, with the last tile centred when the count is odd. For
        // example, with 9 tiles in a grid 935 wide and 342 high and a gap of 16, there are 5 rows.
        // Each tile is 459 wide and (342 - 4*16)/5 = 55 high. Tile 3 sits at (475, 71), and tile 8
        // is centred at (238, 284).
        Action layoutGrid = delegate
        {
            int gap = U(16), columns = Math.Max(1, (grid.ClientSize.Width - gap) / 2);
            // The row count (Count + 1) / 2 rounds up, and the Math.Max guards keep an empty grid
            // or a collapsed client area from dividing by zero or giving non-positive sizes.
            int tileHeight = Math.Max(1, (grid.ClientSize.Height - (((grid.Controls.Count + 1) / 2) - 1) * gap) / Math.Max(1, (grid.Controls.Count + 1) / 2));
            for (int i = 0; i < grid.Controls.Count; i++)
            {
                grid.Controls[i].SetBounds(i == grid.Controls.Count - 1 && grid.Controls.Count % 2 == 1
                    ? (grid.ClientSize.Width - columns) / 2
                    : (i % 2) * (columns + gap), (i / 2) * (tileHeight + gap), columns, tileHeight);
            }
        };
        grid.Resize += delegate { layoutGrid(); };
        // Keeps the grid no wider than U(935), centres it horizontally, and clamps its height
        // between U(180) and U(342). It then re-tiles, because SetBounds may leave the grid's own
        // size unchanged and so raise no Resize.
        Action layoutSettings = delegate
        {
            int pageWidth = Math.Min(U(935), Math.Max(1, page.ClientSize.Width - U(24)));
            grid.SetBounds(Math.Max(0, (page.ClientSize.Width - pageWidth) / 2), U(80),
                pageWidth, Math.Min(U(342), Math.Max(U(180), page.ClientSize.Height - U(100))));
            layoutGrid();
        };
        page.Resize += delegate { layoutSettings(); };
        // Registered so the same layout is applied again when the DPI changes, not only on page
        // resize.
        dpiLayouts.Add(layoutSettings);
        // The three arrays are parallel. Index i of pages, titles and details describes the same
        // tile, so they must stay the same length.
        string[] pages = { "Mining settings", "Prices & electricity", "Power profiles", "Game priority", "App lock", "Diagnostics", "Updates", "How it works", "Support" };
        string[] titles = { "Payout settings", "Currency & electricity", "Power settings", "Game priority", "App lock", "Diagnostics", "Updates", "How it works", "Support" };
        string[] details = { "", "", "", "", "", "", "", "", "" };
        for (int i = 0; i < pages.Length; i++)
        {
            // Copied into a loop-local so each tile's Click handler keeps its own page name, not
            // the loop's final index.
            string target = pages[i];
            PmcSettingsTile tile = new PmcSettingsTile(titles[i], details[i]) { Margin = Padding.Empty };
            // Refreshes the PIN status just before the App lock page opens, so it is current when
            // shown.
            tile.Click += delegate { if (target == "App lock") UpdatePinStatus(); ShowPage(target); };
            grid.Controls.Add(tile);
        }
        layoutGrid();
        // Only subpages reached from this hub get a "‹  Settings" back button. Each of these names
        // must already be registered in the pages dictionary, or the lookup throws.
        foreach (string target in pages) if (target != "Mining settings" && target != "How it works")
        {
            // this.pages names the dictionary field, because the local string array called pages
            // hides it here.
            Panel settingsPage = this.pages[target];
            Button back = Button("‹  Settings", Paper, Green); back.SetBounds(720, 6, 190, 38);
            back.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            back.Click += delegate { ShowPage("Settings"); };
            settingsPage.Controls.Add(back); back.BringToFront();
        }
    }
    void BuildSimpleOverview()
    {
        Panel page = NewPage("Overview");
        PageText(page, "Your mining", 0, 0, 380, 40, 24);
        overviewHint = PageText(page, "Start when you want. Stop whenever you like.", 0, 43, 900, 27, 10);
        overviewHint.ForeColor = Muted;
        TableLayoutPanel quick = new TableLayoutPanel { Bounds = new Rectangle(0, 82, 943, 82), ColumnCount = 2, RowCount = 1, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        for (int c = 0; c < 2; c++) quick.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        quick.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        // Captured in a fresh local index per pass: a plain for variable is shared by all
        // closures, and it would read 2 after the loop and overrun the array.
        Action[] click = { delegate { ShowPage("Wallet"); }, delegate { ShowPage("Mining settings"); } };
        string[] labels = { "My wallet", "Payout settings" };
        for (int i = 0; i < 2; i++) { int index = i;
            PmcQuickAction action = new PmcQuickAction(labels[i], i) { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 12, 0) };
            action.Click += delegate { click[index](); }; quick.Controls.Add(action, i, 0); }
        page.Controls.Add(quick);
        TableLayoutPanel mining = MetricTable(0, 184, 943, 108, 4); page.Controls.Add(mining);
        string[] miningKeys = { "hash", "core", "power", "time" }, miningTitles = { "Speed", "Temperature", "Power", "Time mining" };
        for (int i = 0; i < 4; i++) mining.Controls.Add(SimpleMetric(miningKeys[i], miningTitles[i], true), i, 0);
        poolHeading = PageText(page, "Rewards", 0, 316, 560, 34, 20);
        Button refresh = Button("Refresh", Color.White, Green); refresh.SetBounds(805, 313, 126, 36);
        refresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        refresh.Click += delegate { RequestPoolProgress(); }; page.Controls.Add(refresh);
        TableLayoutPanel rewards = MetricTable(0, 363, 943, 126, 3); page.Controls.Add(rewards);
        string[] rewardTitles = { "Ready at pool", "Pending", "Paid to wallet" };
        // Only pool slots 0, 1 and 3 get cards here. Slot 2, the pool speed, is filled later
        // inside the More details panel, so poolValues and poolNotes stay index-aligned with the
        // pool data.
        int[] slots = { 0, 1, 3 };
        for (int column = 0; column < slots.Length; column++)
        {
            int i = slots[column];
            PmcCard card = new PmcCard { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 12, 0), Padding = new Padding(18, 12, 16, 12) };
            Label title = Label(rewardTitles[column], 10, Muted); title.Dock = DockStyle.Top; title.Height = 27;
            Label amount = Label("—", 21, Ink); amount.Font = PmcTypography.Make(21f, FontStyle.Bold); amount.Dock = DockStyle.Top; amount.Height = 40;
            Label note = Label("Not loaded", 8, Muted); note.Dock = DockStyle.Bottom; note.Height = 31;
            // Controls are added in reverse visual order because WinForms docks the last control
            // in the collection first, so the title ends up at the top with the amount under it
            // and the note at the bottom.
            poolValues[i] = amount; poolNotes[i] = note; card.Controls.AddRange(new Control[] { note, amount, title });
            rewards.Controls.Add(card, column, 0);
        }
        payoutProgress = new PmcProgressBar { Bounds = new Rectangle(0, 508, 930, 10), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        page.Controls.Add(payoutProgress);
        Label poolNote = PageText(page, "Pool rewards are separate from your wallet balance.", 0, 531, 930, 25, 9);
        poolNote.ForeColor = Muted;
        poolStatus = PageText(page, "Updating rewards…", 0, 558, 930, 34, 9);
        poolStatus.ForeColor = Muted;
        poolStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        moreDetailsButton = Button("More details  ↓", Color.White, Green); moreDetailsButton.SetBounds(0, 610, 220, 44);
        moreDetailsButton.Click += delegate { SetMoreDetails(!detailsOpen, false); }; page.Controls.Add(moreDetailsButton);
        moreDetails = new Panel { Bounds = new Rectangle(0, 680, 943, 1040), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Visible = false };
        page.Controls.Add(moreDetails);
        PageText(moreDetails, "Hardware details", 0, 0, 800, 34, 18);
        TableLayoutPanel metrics = MetricTable(0, 45, 943, 108, 4); moreDetails.Controls.Add(metrics);
        string[] keys = { "shares", "util", "fan", "efficiency" };
        string[] names = { "Accepted shares", "GPU use", "Fan speed", "Efficiency" };
        for (int i = 0; i < 4; i++) metrics.Controls.Add(SimpleMetric(keys[i], names[i], false), i, 0);
        freshness = PageText(moreDetails, "", 0, 166, 930, 38, 9);
        freshness.ForeColor = Muted;
        poolValues[2] = PageText(moreDetails, "— TH/s", 0, 214, 210, 28, 12);
        poolNotes[2] = PageText(moreDetails, "Pool speed", 230, 214, 650, 28, 9); poolNotes[2].ForeColor = Muted;
        poolSummary = PageText(moreDetails, "", 0, 250, 930, 42, 9); poolSummary.ForeColor = Muted;

        overviewProfileSlot.DropDownStyle = ComboBoxStyle.DropDownList;
        overviewProfileSlot.SetBounds(0, 303, 620, 34);
        moreDetails.Controls.Add(overviewProfileSlot);
        // fillingProfile stops the editor from reloading while code is still filling the list, so
        // only a user's choice loads a profile.
        overviewProfileSlot.SelectedIndexChanged += delegate { if (!fillingProfile) LoadProfileEditor(overviewProfileSlot.SelectedIndex); };
        Button overviewModeApply = Button("Use mode", Ink, Color.White);
        overviewModeApply.SetBounds(638, 300, 180, 40);
        overviewModeApply.Click += delegate { SaveProfileEditor(); };
        moreDetails.Controls.Add(overviewModeApply);
        overviewProfileMessage = PageText(moreDetails, "", 0, 350, 930, 32, 9);

        BuildCostCards(moreDetails);
        // Places the cost cards at 402, between the mode selector and the history charts.
        costSection.Top = 402;

        detailHistoryTitle = PageText(moreDetails, "History", 0, 640, 700, 34, 18);
        range.DropDownStyle = ComboBoxStyle.DropDownList;
        range.Items.AddRange(new object[] { "15 minutes", "1 hour", "6 hours", "24 hours", "7 days" });
        // The default of "1 hour" is selected before the handler is attached, so building the page
        // does not render the charts early.
        range.SelectedIndex = 1; range.SetBounds(770, 640, 160, 30);
        range.SelectedIndexChanged += delegate { RenderCharts(); }; moreDetails.Controls.Add(range);
        detailCharts = new TableLayoutPanel { Bounds = new Rectangle(0, 686, 943, 380), ColumnCount = 2, RowCount = 2, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        TableLayoutPanel trends = (TableLayoutPanel)detailCharts;
        trends.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68f)); trends.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32f));
        trends.RowStyles.Add(new RowStyle(SizeType.Percent, 50f)); trends.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        performance = MakeChart("Speed & power", "TH/s", "W"); AddSeries(performance, "Hashrate", Green, false); AddSeries(performance, "GPU power", Amber, true);
        thermals = MakeChart("Temperature & fan", "°C", "%"); AddSeries(thermals, "GPU core", Green, false); AddSeries(thermals, "Memory", Color.FromArgb(103, 147, 202), false); AddSeries(thermals, "Fan", Amber, true);
        shares = new Chart { Dock = DockStyle.Fill, BackColor = Color.White }; shares.ChartAreas.Add(new ChartArea("main"));
        shares.Titles.Add(new Title("Shares", Docking.Top, PmcTypography.Make(10f, FontStyle.Regular), Ink));
        shares.Legends.Add(new Legend { Docking = Docking.Bottom });
        // Custom chart properties give a ring at 75 percent radius with no slice labels, leaving
        // the legend to name the parts.
        Series donut = new Series("Shares") { ChartType = SeriesChartType.Doughnut, ChartArea = "main" }; donut["DoughnutRadius"] = "75"; donut["PieLabelStyle"] = "Disabled"; shares.Series.Add(donut);
        AddEmptyNotice(shares, "No shares yet");
        trends.Controls.Add(performance, 0, 0); trends.Controls.Add(thermals, 0, 1); trends.Controls.Add(shares, 1, 0); trends.SetRowSpan(shares, 2);
        moreDetails.Controls.Add(detailCharts);
        poolClient = new PmcPoolClient(null);
        // Must be set before the reflow call below, which returns at once while this flag is
        // false.
        simpleOverviewReady = true;
        ReflowSimpleOverview();
    }
    TableLayoutPanel MetricTable(int x, int y, int width, int height, int columns)
    {
        TableLayoutPanel table = new TableLayoutPanel {
            Bounds = new Rectangle(x, y, width, height), ColumnCount = columns, RowCount = 1,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        for (int c = 0; c < columns; c++) table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        return table;
    }
    PmcCard SimpleMetric(string key, string title, bool clickable)
    {
        PmcCard card = new PmcCard { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 12, 0), Padding = new Padding(18, 12, 16, 12), AccessibleName = title };
        Label head = Label(title, 10, Muted); head.Dock = DockStyle.Top; head.Height = 29;
        Label main = Label("—", 23, Ink); main.Font = PmcTypography.Make(23f, FontStyle.Bold); main.Dock = DockStyle.Top; main.Height = 42;
        // Refits the value whenever its text or size changes, so long readings stay inside the
        // card.
        main.TextChanged += delegate { FitMetricLabel(main); }; main.SizeChanged += delegate { FitMetricLabel(main); };
        Label foot = Label("", 8, Muted); foot.Visible = false;
        values[key] = main; notes[key] = foot;
        card.Controls.AddRange(new Control[] { foot, main, head });
        if (clickable)
        {
            card.Cursor = head.Cursor = main.Cursor = Cursors.Hand;
            EventHandler click = delegate { SetMoreDetails(true, true); };
            // The same handler goes on the card and both labels because a click on a child label
            // is not raised on the card itself.
            card.Click += click; head.Click += click; main.Click += click;
        }
        return card;
    }
    void SetMoreDetails(bool show, bool scroll)
    {
        ShowPage("Mining details");
    }
    void ReflowSimpleOverview()
    {
        // Does nothing until the overview is built, and nothing once noScrollMenusReady is set.
        if (!simpleOverviewReady || noScrollMenusReady) return;
        // When an electricity price is stored, the charts move below the cost cards. That puts the
        // history title and range at 642, the charts at 686, and the details panel at 1086 high.
        // Otherwise these are 386, 430 and 830.
        bool wideOverview = settings.ContainsKey("ElectricityPerKwh");
        int costTop = wideOverview ? 686 : 430;
        costSection.Top = 402;
        detailHistoryTitle.Top = range.Top = costTop - 44;
        detailCharts.Top = costTop; moreDetails.Height = costTop + 400;
        // The scroll height covers the whole details panel plus 24 only while details are open,
        // and is 655 otherwise.
        pages["Overview"].AutoScrollMinSize = new Size(0, detailsOpen ? moreDetails.Bottom + 24 : 655);
    }
    void ShowSimpleHelp()
    {
        ShowPage("How it works");
    }
    void EnableSymmetry()
    {
        // Shifts overview controls by matching the exact Tops they were built with, so this must
        // run after BuildSimpleOverview and before anything else moves them. A second run finds no
        // matches for the tables.
        Panel page = pages["Overview"];
        foreach (Control control in page.Controls)
        {
            if (control is TableLayoutPanel)
            {
                if (control.Top == 82) control.Top = 123;
                else if (control.Top == 184) control.Top = 221;
                else if (control.Top == 363) control.Top = 395;
            }
            if (control == poolHeading) control.Top = 349;
            if (control is Button && control.Text == "Refresh") control.Top = 610;
        }
        payoutProgress.Top = 540; overviewProfileSlot.Top = 60; overviewProfileMessage.Top = 565;
        foreach (Control control in page.Controls) if (control is Button && control.Text == "Apply mode") control.Top = 58;
        Panel header = (Panel)walletViewTitle.Parent;
        header.Height = 124;
        walletViewTitle.SetBounds(0, 6, header.Width, 38);
        walletBack.Top = walletSetupShortcut.Top = 54;
        walletNetwork.Top = 56; walletMessage.Top = 100; walletMessage.Height = 24;
        activityHeading.Top = 0; activityRefresh.Top = activityExplorer.Top = 44;
        activityRefresh.Height = activityExplorer.Height = 40; walletActivity.Top = 104;
        activityPrevious.Top = activityNext.Top = 472; activityPrevious.Height = activityNext.Height = 44;
        activityPageLabel.Top = 520; activityPageLabel.Height = 24;
        InitializeResponsiveOverview();
        InitializeResponsivePrices();
        // Set before the tree is watched so that events raised from here on can queue a refresh.
        symmetryReady = true;
        WatchSymmetry(this);
        foreach (Panel screen in pages.Values) WatchSymmetry(screen);
        WatchSymmetry(walletLockOverlay); WatchSymmetry(status.Parent);
        foreach (Button button in navigationButtons.Values) button.TextAlign = ContentAlignment.MiddleCenter;
        // Runs a full pass once the form first appears, when sizes and visibility are real.
        Shown += delegate { RefreshSymmetry(); };
    }
    void WatchSymmetry(Control root)
    {
        // Add returns false for a control already seen, so each control is hooked once even though
        // ControlAdded re-enters this method for new children.
        if (root == null || !symmetryWatched.Add(root)) return;
        // Stores width and left in 96-DPI units. For example, at 144 DPI the scale is 1.5, so a
        // 300-pixel-wide control is stored as 200.
        double scale = PmcDpi.Ready ? PmcDpi.DeviceDpi(root) / 96.0 : 1.0;
        CaptureDpiFont(root); CaptureGrid(root);
        preferredWidths[root] = (int)Math.Round(root.Width / scale);
        preferredLefts[root] = (int)Math.Round(root.Left / scale);
        // Only the form, the page host and its direct children, the wallet containers and the
        // status header's container react to resizing. Every watched control reacts to visibility
        // changes.
        if (root == this || root == pageHost || root.Parent == pageHost || root == walletBody || root == walletHomeContent || root == status.Parent.Parent)
            root.Resize += delegate { QueueSymmetry(); };
        root.VisibleChanged += delegate { QueueSymmetry(); };
        root.ControlAdded += delegate(object sender, ControlEventArgs e) { WatchSymmetry(e.Control); };
        // Custom field and address controls keep their inner children unwatched and only have
        // their fonts captured.
        if (root is PmcField || root is PmcAddressDisplay)
        {
            CaptureFieldFonts(root);
            return;
        }
        foreach (Control child in root.Controls) WatchSymmetry(child);
    }
    void QueueSymmetry()
    {
        // Queues at most one pending refresh at a time, and never while a refresh is running or
        // before the window handle exists, since BeginInvoke needs it.
        if (!symmetryReady || symmetryBusy || symmetryQueued || !IsHandleCreated || IsDisposed) return;
        symmetryQueued = true;
        // The flag is cleared before refreshing, so events raised during the refresh can queue the
        // next pass.
        BeginInvoke((Action)delegate { symmetryQueued = false; if (!IsDisposed) RefreshSymmetry(); });
    }
    /// <summary>
    /// Recognises back buttons by their text: "Back", anything starting "Back to ", or the Settings
    /// back button added by BuildSettingsHub.
    /// </summary>
    static bool PageBack(Control c) { Button b = c as Button; return b != null && (b.Text == "Back" || b.Text.StartsWith("Back to ") || b.Text.StartsWith("‹  Settings")); }
    void RefreshSymmetry()
    {
        if (!symmetryReady || symmetryBusy || !Visible) return;
        // SetBounds below raises Resize events. The busy flag makes those calls to QueueSymmetry
        // and this method return at once instead of looping, and finally clears it even if a
        // layout throws.
        symmetryBusy = true;
        try
        {
            Control header = status.Parent, top = header.Parent;
            bool hasStateDetail = stateDetail.Visible;
            // The header grows when the state detail line is shown and is at most U(512) wide,
            // leaving U(88) of margin in narrower windows. It is centred, with the start button
            // kept at its right edge.
            top.Height = U(hasStateDetail ? 100 : 68); int width = Math.Min(U(512), top.ClientSize.Width - U(88));
            header.SetBounds((top.ClientSize.Width - width) / 2, 0, width, U(hasStateDetail ? 94 : 60));
            status.SetBounds(U(18), U(10), Math.Max(U(100), width - U(252)), U(40));
            status.TextAlign = ContentAlignment.MiddleCenter;
            status.AutoEllipsis = true;
            start.SetBounds(width - U(218), U(10), U(200), U(40)); stateDetail.SetBounds(U(16), U(64), width - U(32), U(23));
            stateDetail.TextAlign = ContentAlignment.MiddleCenter;
            if (bugReportButton != null) { bugReportButton.SetBounds(top.ClientSize.Width - U(42), U(12), U(36), U(36)); bugReportButton.BringToFront(); }
            foreach (Panel screen in pages.Values) if (screen.Visible)
            {
                foreach (Control child in screen.Controls)
                {
                    Label label = child as Label;
                    // Large labels near the top are treated as page titles and stretched across
                    // the page with centred text.
                    if (label != null && label.Font.Size >= 17 && label.Top < U(50)) { label.SetBounds(0, label.Top, screen.ClientSize.Width, U(43)); label.TextAlign = ContentAlignment.MiddleCenter; }
                    // Back buttons are pinned to the bottom of the page.
                    if (PageBack(child)) { child.Top = screen.ClientSize.Height - U(58); child.Height = U(46); child.Anchor = AnchorStyles.Bottom; }
                }
                if (screen == pages["Overview"])
                {
                    LayoutResponsiveOverview();
                }
                else if (screen == pages["Prices & electricity"])
                {
                    LayoutResponsivePrices();
                }
                else
                {
                    Action sectionLayout;
                    // The section layout runs before CenterTree so centring sees current sizes,
                    // and runs again after it so the section can adjust to the centred positions.
                    if (sectionLayouts.TryGetValue(screen, out sectionLayout)) sectionLayout();
                    if (screen == pages["Diagnostics"]) diagnostics.Height = Math.Max(U(250), screen.ClientSize.Height - U(148));
                    CenterTree(screen);
                    if (sectionLayouts.TryGetValue(screen, out sectionLayout)) sectionLayout();
                }
            }
            // Runs every visible registered section layout once more, including those in
            // containers that are not pages.
            foreach (KeyValuePair<Control, Action> entry in sectionLayouts)
                if (entry.Key.Visible) entry.Value();
            if (walletLockOverlay.Visible) CenterTree(walletLockOverlay);
        }
        finally { symmetryBusy = false; }
    }
}
