/*
 * Lays out and partly builds the dashboard pages. CenterTree walks a control tree depth-first,
 * recentring panels to remembered preferred widths. It then groups each container's loose controls
 * into visual rows by their top edge and hands each row to CenterRow. Containers in
 * symmetryManaged are skipped, because the build methods here place them through their own layout
 * delegates, which run once at build time, again on Resize, and are stored in dpiLayouts.
 * Recipient history is loaded from and saved to a file under local application data and always
 * filtered by the selected wallet network.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public partial class PmcDashboard : Form, IBelterelWindowFrame {
  /// <summary>
  /// Recurses through every visible descendant except PmcField, PmcAddressDisplay and anything in
  /// symmetryManaged. Direct child labels are re-aligned before the width check, so even narrow
  /// containers get centred text.
  /// </summary>
  void CenterTree(Control root) {
    if (symmetryManaged.Contains(root)) return;
    if (root is PmcField || root is PmcAddressDisplay || !root.Visible) return;
    foreach (Control item in root.Controls)
      if (item is Label) ((Label)item).TextAlign = ContentAlignment.MiddleCenter;
    Size clientSize = root.ClientSize;
    // Containers narrower than U(300) stop here, so none of their descendants are recursed into or
    // recentred.
    if (clientSize.Width < U(300)) return;

    // A page may group content directly or inside wrappers. Center every stack
    // at every level while leaving true action rows untouched. Field containers
    // are shared title/unit split boxes, so their child keeps its natural layout.
    foreach (Control child in Children(root)) {
      // Panels and picture boxes are clamped to the container width and centred. A
      // TableLayoutPanel is stretched to the full width minus U(12), at least U(100). For example,
      // on an 800 wide root a table becomes 788 wide with Left 6.
      if (child is Panel || child is PictureBox) {
        if (!(child is PmcField) && !(child is PmcAddressDisplay) && child.Dock == DockStyle.None && !symmetryManaged.Contains(child)) {
          int preferred;
          if (preferredWidths.TryGetValue(child, out preferred) && preferred > 0) child.Width = Math.Min(root.ClientSize.Width, U(preferred));
          if (child is TableLayoutPanel) { child.Width = Math.Max(U(100), root.ClientSize.Width - U(12)); }
          child.Left = (root.ClientSize.Width - child.Width) / 2;
        }
      }
      if (child is Label) ((Label)child).TextAlign = ContentAlignment.MiddleCenter;
      // Cards and tiles inside table cells get U(6) horizontal margins while keeping their
      // vertical margins.
      if (child is TableLayoutPanel) foreach (Control cell in child.Controls)
        if (cell is PmcCard || cell is WalletActionTile || cell is PmcQuickAction || cell is PmcSettingsTile)
          cell.Margin = new Padding(U(6), cell.Margin.Top, U(6), cell.Margin.Bottom);
      // Recursion happens after the child has been positioned, so nested containers are centred
      // within already-centred parents.
      CenterTree(child);
    }

    // Table layout panels arrange their own cells, so the row-based pass below is skipped for
    // them.
    if (root is TableLayoutPanel || !root.Visible || root.ClientSize.Width < U(100)) return;
    // These pages are built with explicit one-line rows. On a wide page this
    // independently centers each real row, including rows whose first item is
    // a compact button (Back beside Save/Continue, or Refresh beside the key).
    var rows = new List<List<Control>>();
    // Panels are recentred again here using the same width rules and then left out of the rows.
    // Only the listed label and input types join rows; any other control type is ignored.
    foreach (Control child in Children(root)) {
      if (!child.Visible || child.Dock != DockStyle.None || child is PmcField) continue;
      if (child is Panel || child is PictureBox) {
        int preferred; preferredWidths.TryGetValue(child, out preferred);
        if (child is TableLayoutPanel) child.Width = Math.Max(U(100), root.ClientSize.Width - U(12));
        else if (child.Dock == DockStyle.None && preferred > 0) child.Width = Math.Min(root.ClientSize.Width, U(preferred));
        child.Left = (root.ClientSize.Width - child.Width) / 2;
        continue;
      }
      if (!(child is Button || child is Label || child is ComboBox || child is CheckBox || child is TrackBar || child is TextBox || child is NumericUpDown)) continue;
      List<Control> row = null;
      foreach (List<Control> existing in rows)
        if (Math.Abs(existing[0].Top - child.Top) <= U(8)) { row = existing; break; }
      if (row == null) { row = new List<Control>(); rows.Add(row); }
      row.Add(child);
    }
    // Field labels and inputs are separate controls. Pair them on the same
    // visual row by their tops so every mining mode is centered as one
    // real data-entry unit and never shifted into a center/right column.
    foreach (Control child in Children(root)) {
      // Fields are bucketed in a separate, later pass, so when a label or input sits at the same
      // height it already heads the row and its top is the reference. Fields with no matching row
      // form rows of their own.
      if (!child.Visible || !(child is PmcField)) continue;
      List<Control> row = null;
      foreach (List<Control> existing in rows) {
        if (Math.Abs(existing[0].Top - child.Top) <= U(8)) { row = existing; break; }
      }
      if (row == null) { row = new List<Control>(); rows.Add(row); }
      row.Add(child);
    }
    foreach (List<Control> row in rows) CenterRow(root, row);
  }

  /// <summary>
  /// Classifies controls for CenterRow: label 0, button 1, trackbar 2, checkbox 3. ComboBox,
  /// TextBox, NumericUpDown, PmcField and anything else share kind 4.
  /// </summary>
  static int RowKind(Control c) {
    return c is Label ? 0 : c is Button ? 1 : c is TrackBar ? 2 : c is CheckBox ? 3 : 4;
  }

  void CenterRow(Control root, List<Control> row) {
    // Ordering uses the stored preferred left where one exists, so the designed left-to-right
    // order survives even after earlier passes have moved the controls.
    row.Sort((a, b) => (preferredLefts.ContainsKey(a) ? preferredLefts[a] : a.Left).CompareTo(preferredLefts.ContainsKey(b) ? preferredLefts[b] : b.Left));
    // Restore canonical preferred sizes.
    foreach (Control c in row) {
      int preferred;
      // Widths are reset to their scaled preferred value first, so a row shrunk on a narrow page
      // can grow back on a wider one.
      if (preferredWidths.TryGetValue(c, out preferred) && preferred > 0) c.Width = U(preferred);
    }
    int clientWidth = root.ClientSize.Width;
    // For example, a client width of 800 at scale 1 gives available = 800 - 48 = 752.
    int margin = U(24), gap = U(16), available = Math.Max(U(40), clientWidth - 2 * margin);
    // A lone control is clamped to the available width and centred in the full client width.
    if (row.Count == 1) {
      Control single = row[0];
      if (single.Width > available) single.Width = available;
      single.Left = (clientWidth - single.Width) / 2;
      return;
    }
    // Middle-align paired setting rows by keeping every control's preferred
    // geometry and centering the exact row bounds in the card.
    bool sameKind = true;
    int source = 0, maxPreferred = 0;
    foreach (Control c in row) {
      sameKind &= RowKind(c) == RowKind(row[0]);
      source += c.Width;
      maxPreferred = Math.Max(maxPreferred, c.Width);
    }
    // Equal share per control after the gaps. With 752 available and three controls, slot = (752 -
    // 32) / 3 = 240, and the slots start at 24, 280 and 536.
    int slot = (available - gap * (row.Count - 1)) / row.Count;
    // Rows of one non-button kind use equal slots, with each control centred in its slot; a 200
    // wide control in the first slot lands at 44. Button rows and mixed rows fall through and are
    // packed using their own widths.
    if (sameKind && RowKind(row[0]) != 1) {
      for (int i = 0; i < row.Count; i++) {
        Control c = row[i];
        if (c.Width > slot) c.Width = Math.Max(U(32), slot);
        c.Left = margin + i * (slot + gap) + (slot - c.Width) / 2;
      }
      return;
    }
    int needed = source + gap * (row.Count - 1);
    // An oversized row is scaled proportionally. Example: 752 available with widths 500 and 400
    // needs 916. Then s = 736 / 900 ≈ 0.818, giving widths 408 and 327, needed = 751 and a start
    // of (800 - 751) / 2 = 24. The U(32) floor can leave the total above available.
    if (needed > available) {
      double s = (double)Math.Max(U(40), available - gap * (row.Count - 1)) / Math.Max(1, source);
      foreach (Control c in row) c.Width = Math.Max(U(32), (int)(c.Width * s));
      needed = gap * (row.Count - 1); foreach (Control c in row) needed += c.Width;
    }
    int left = (clientWidth - needed) / 2;
    foreach (Control c in row) { c.Left = left; left += c.Width + gap; }
  }

  /// <summary>
  /// Styling for every page is delegated to PmcStyle applied to the whole form.
  /// </summary>
  void StyleAllPages() {
    PmcStyle.Apply(this);

  }
  /// <summary>
  /// Moves the page controls whose tops fall in [top, bottom) into a new card. The card begins 16
  /// above top and extends 20 below bottom. Its width is the larger of 900 and the page width minus
  /// 4, in raw pixels without U().
  /// </summary>
  void GroupPage(string name, int top, int bottom) {
    Panel page = pages[name];
    var controls = new List<Control>();
    foreach (Control c in page.Controls)
      if (c.Top >= top && c.Top < bottom) controls.Add(c);
    // An empty range creates no card.
    if (controls.Count == 0) return;
    var card = new PmcCard { Bounds = new Rectangle(0, top - 16, Math.Max(900, page.ClientSize.Width - 4), bottom - top + 36),
      Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
    page.Controls.Add(card);
    foreach (Control c in controls) {
      int left = c.Left, originalTop = c.Top;
      page.Controls.Remove(c); card.Controls.Add(c);
      // Children shift 20 right and are re-based so that top maps to 16. For example, with top
      // 100, a control at (50, 130) moves to (70, 46) inside the card.
      c.Location = new Point(left + 20, originalTop - top + 16);
      if (c.Width > 800) c.Width = Math.Min(c.Width, card.Width - 44);
    }
    // Sending the card to the back keeps the page's remaining controls drawn above it.
    card.SendToBack();
  }

  /// <summary>
  /// Reads the setting through S and treats only the exact text "True" as enabled.
  /// </summary>
  bool UpdatesEnabled { get { return S(settings, "AutomaticUpdates") == "True"; } }

  void BuildUpdateSettings() {
    var page = NewPage("Updates");
    var heading = PageText(page, "App updates", 0, 8, 900, 43, 22);
    // Registering the card in symmetryManaged makes CenterTree leave it alone; the layout delegate
    // below places it instead.
    var card = new PmcCard(); page.Controls.Add(card); symmetryManaged.Add(card);
    automaticUpdates.Text = "Automatic updates"; automaticUpdates.Checked = UpdatesEnabled; card.Controls.Add(automaticUpdates);
    // Every toggle rewrites the whole settings dictionary as JSON to SettingsFile. Switching on
    // also starts an immediate check with false passed.
    automaticUpdates.CheckedChanged += delegate {
      settings["AutomaticUpdates"] = automaticUpdates.Checked;
      File.WriteAllText(SettingsFile, json.Serialize(settings));
      if (automaticUpdates.Checked) CheckAppUpdates(false);
    };
    var version = PageText(card, "Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3), 20, 20, 500, 30, 15);
    updateStatus = PageText(card, "", 20, 145, 800, 44, 11);
    updateCheck = Button("Check for updates", Color.White, Green);
    updateCheck.Click += delegate { CheckAppUpdates(true); }; card.Controls.Add(updateCheck);
    updateInstall = Button("Update now", Green, Color.White);
    updateInstall.Enabled = false;
    updateInstall.Click += delegate { InstallAppUpdate(false); }; card.Controls.Add(updateInstall);
    // The card is at most U(900) wide and centred. The two buttons span U(450), made of 218 + 14 +
    // 218. On a 1000 wide page at scale 1, the card sits at 50 and the buttons at 225 and 457
    // inside it.
    Action layout = delegate {
      int width = Math.Min(U(900), page.Width - U(24));
      card.SetBounds((page.Width - width) / 2, U(80), width, U(300));
      version.SetBounds(0, U(20), width, U(35)); version.TextAlign = ContentAlignment.MiddleCenter;
      automaticUpdates.SetBounds((width - U(340)) / 2, U(84), U(340), U(38));
      updateStatus.SetBounds(U(20), U(145), width - U(40), U(44));
      updateStatus.TextAlign = ContentAlignment.MiddleCenter;
      int left = (width - U(450)) / 2;
      updateCheck.SetBounds(left, U(224), U(218), U(44));
      updateInstall.SetBounds(left + U(232), U(224), U(218), U(44));
    };
    page.Resize += delegate { layout(); };
    // The delegate is kept in dpiLayouts and also run once now, so bounds exist before the first
    // Resize.
    dpiLayouts.Add(layout); layout();
    updateTimer.Tick += delegate {
      if (!UpdatesEnabled) return;
      // An available update is installed only when not live, the wallet is not busy and no wallet
      // process is running. In every other case a check runs once six hours have passed since
      // lastUpdateCheck.
      if (availableUpdate != null && !live && !walletBusy && (wallet == null || !wallet.Running)) {
        InstallAppUpdate(true);
      } else if ((DateTime.UtcNow - lastUpdateCheck).TotalHours >= 6) CheckAppUpdates(false);
    };
    // When BELTEREL_COMPONENT_TEST is "1", the handler returns before starting the timer, so no
    // download cleanup, periodic check or initial check happens.
    Shown += delegate { if (Environment.GetEnvironmentVariable("BELTEREL_COMPONENT_TEST") == "1") return;
      PmcUpdateTrust.CleanDownloads();
      updateTimer.Start(); if (UpdatesEnabled) CheckAppUpdates(false); };
    FormClosed += delegate { updateTimer.Dispose(); };
  }

  /// <summary>
  /// The recipient store lives in a per-user folder under local application data.
  /// </summary>
  string RecipientsPath { get { return Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PearlMiningControl", "recipients.bin"); } }
  void BuildPriceApiWalletsAndRecipients() {
    BuildPriceApiLocation(); BuildWalletCollection(); BuildRecipientCards();
  }
  /// <summary>
  /// profileMessage sits U(96) above the page bottom across the full width and is hidden while its
  /// text is blank.
  /// </summary>
  void LayoutPowerHeader(Panel page) {
    profileMessage.Anchor = AnchorStyles.Top | AnchorStyles.Left;
    profileMessage.SetBounds(U(12), page.Height - U(96), Math.Max(U(100), page.Width - U(24)), U(36));
    profileMessage.Visible = !string.IsNullOrWhiteSpace(profileMessage.Text);

    // Keep power mode selection, editing, and Apply changes reachable on
    // narrow pages, with Back placed beside Apply changes.
    int gap = U(12), selectorWidth = Math.Min(U(400), Math.Max(U(180), page.Width - U(390)));
    // Only the Power profiles page uses profileSlot; any other page gets gameProfileSlot.
    var slot = page == pages["Power profiles"] ? profileSlot : gameProfileSlot;
    int totalWidth = selectorWidth + U(254) + gap * 3;
    // On a 1000 wide page: selector 400, total 400 + 254 + 36 = 690, left 155.
    int left = (page.Width - totalWidth) / 2; // Use the committed selector width for its mode editor offsets.
    slot.Anchor = AnchorStyles.Top | AnchorStyles.Left;
    slot.SetBounds(left, U(64), selectorWidth, U(34));
    int right = slot.Right + gap;
    // The outer loop over names fixes the button order regardless of z-order. Continuing the
    // example, the buttons land at 567, 623 and 740.
    foreach (string action in new[] { "Rename mining mode", "Add power profile", "Delete selected power profile" }) {
      foreach (Control c in page.Controls) {
        if (c.AccessibleName != action) continue;
        int width = U(action == "Rename mining mode" ? 44 : 105);
        c.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        c.SetBounds(right, U(60), width, U(42));
        right += width + gap;
      }
    }
    // Apply and Back are centred as one pair, with Back taking no width when absent. On a 1000
    // wide page, Apply starts at (1000 - 230 - 190 - 12) / 2 = 284 and Back at 526.
    var apply = page.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "Apply changes" && b.Visible);
    var back = page.Controls.OfType<Button>().FirstOrDefault(b => PageBack(b));
    if (apply != null) {
      int applyWidth = U(230), backWidth = back == null ? 0 : U(190);
      int buttonLeft = (page.Width - applyWidth - backWidth - (back == null ? 0 : gap)) / 2;
      apply.Anchor = AnchorStyles.Top | AnchorStyles.Left;
      apply.SetBounds(buttonLeft, page.Height - U(50), applyWidth, U(42));
      if (back != null) {
        back.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        back.SetBounds(buttonLeft + applyWidth + gap, page.Height - U(50), backWidth, U(42));
      }
    }
  }
  /// <summary>
  /// Builds the hidden API card and the two tab buttons. The Tag strings are what LayoutPriceApi
  /// uses to find the save and refresh buttons.
  /// </summary>
  void BuildPriceApiLocation() {
    Panel page = pages["Prices & electricity"];
    priceApiPanel = new PmcCard { Visible = false }; page.Controls.Add(priceApiPanel); symmetryManaged.Add(priceApiPanel);
    currencyTab = Button("Currency & electricity", Green, Color.White);
    priceApiTab = Button("Prices", Color.White, Green);
    page.Controls.Add(currencyTab); page.Controls.Add(priceApiTab);
    currencyTab.Click += delegate { SetPriceSettingsTab(false); };
    priceApiTab.Click += delegate { SetPriceSettingsTab(true); };
    PageText(priceApiPanel, "CoinMarketCap API key", 24, 18, 800, 28, 12);
    priceApiPanel.Controls.Add(marketKeyInput);
    PageText(priceApiPanel, "Refresh interval (minutes)", 24, 106, 800, 27, 11);
    priceApiPanel.Controls.Add(priceRefreshMinutes);
    Button save = Button("Save settings", Green, Color.White); save.Click += delegate { SaveMarketKey(); };
    priceApiPanel.Controls.Add(save); save.Tag = "api-save";
    Button refresh = Button("Refresh now", Color.White, Green); refresh.Click += delegate { RequestMarketPrice(true); };
    priceApiPanel.Controls.Add(refresh); refresh.Tag = "api-refresh";
    priceApiPanel.Controls.Add(marketSettingsStatus); marketSettingsStatus.Text = "";
    marketSettingsStatus.Visible = true;
    // Relayout on resize waits until the responsive price card exists.
    page.Resize += delegate { if (responsivePriceCard != null) LayoutResponsivePrices(); };
  }
  /// <summary>
  /// Shows either the currency card with its save button or the API panel. The selected tab is
  /// drawn filled green and the other outlined, then symmetry is refreshed.
  /// </summary>
  void SetPriceSettingsTab(bool api) {
    showPriceApi = api;
    if (responsivePriceCard != null) {
      responsivePriceCard.Visible = !api; priceSave.Visible = !api;
    }
    priceApiPanel.Visible = api;
    currencyTab.BackColor = api ? Color.White : Green; currencyTab.ForeColor = api ? Green : Color.White;
    priceApiTab.BackColor = api ? Green : Color.White; priceApiTab.ForeColor = api ? Color.White : Green;
    RefreshSymmetry();
  }
  /// <summary>
  /// Tabs split the width in halves around the gap; at width 800 each is 394 wide, starting at left
  /// and at left + 406. The panel height is height - 170, clamped to [220, 320].
  /// </summary>
  void LayoutPriceApi(int width, int height) {
    if (priceApiPanel == null) return;
    Panel page = pages["Prices & electricity"];
    int left = (page.Width - width) / 2, gap = U(12);
    currencyTab.SetBounds(left, U(54), width / 2 - gap / 2, U(40));
    priceApiTab.SetBounds(left + width / 2 + gap / 2, U(54), width / 2 - gap / 2, U(40));
    priceApiPanel.SetBounds(left, U(104), width, Math.Min(U(320), Math.Max(U(220), height - U(170))));
    int fieldWidth = Math.Min(U(700), width - U(48));
    int fieldLeft = (width - fieldWidth) / 2;
    Frame(marketKeyInput).SetBounds(fieldLeft, U(52), fieldWidth, U(40));
    Frame(priceRefreshMinutes).SetBounds((width - U(200)) / 2, U(139), U(200), U(38));
    foreach (Control c in priceApiPanel.Controls) {
      if (c is Label) { c.Left = U(20); c.Width = width - U(40); ((Label)c).TextAlign = ContentAlignment.MiddleCenter; }
      // The save and refresh pair spans U(416), made of 200 + 16 + 200, centred in the panel.
      if (Convert.ToString(c.Tag) == "api-save") c.SetBounds((width - U(416)) / 2, U(202), U(200), U(42));
      if (Convert.ToString(c.Tag) == "api-refresh") c.SetBounds((width - U(416)) / 2 + U(216), U(202), U(200), U(42));
    }
    marketSettingsStatus.SetBounds(U(20), U(260), width - U(40), U(40));
    responsivePriceCard.Visible = !showPriceApi; priceSave.Visible = !showPriceApi;
    PmcDpi.ReflowFields(priceApiPanel);
  }

  /// <summary>
  /// Reuses sendRecipient's parent panel. Every other existing child is hidden, and a fill panel is
  /// added holding a header and a wrapping card list. Recipients are loaded even if the early
  /// return below is taken.
  /// </summary>
  void BuildRecipientCards() {
    recipients = PmcRecipientStore.Load(RecipientsPath);
    Panel parent = sendRecipient.Parent as Panel; if (parent == null) return;
    foreach (Control c in Children(parent)) if (c != sendRecipient) c.Visible = false;
    var content = new Panel { Dock = DockStyle.Fill };
    parent.Controls.Add(content); symmetryManaged.Add(parent); symmetryManaged.Add(content);

    var top = new Panel { Dock = DockStyle.Top, Height = U(172) };
    content.Controls.Add(top);
    var caption = PageText(top, "Recipient address", 0, 0, 600, 26, 12);
    caption.TextAlign = ContentAlignment.MiddleCenter;
    top.Controls.Add(sendRecipient);
    saveContact = Button("+ Save contact", Color.White, Green);
    saveContact.Click += delegate { SaveRecipientContact(); }; top.Controls.Add(saveContact);
    Button upload = Button("Upload QR", Color.White, Green);
    upload.Click += delegate { ImportQrImage(); }; top.Controls.Add(upload);
    Button camera = Button("Scan QR", Color.White, Green);
    camera.Click += delegate { ScanQrCamera(); }; top.Controls.Add(camera);
    Button past = Button("Past", Green, Color.White), saved = Button("Saved contacts", Color.White, Green);
    top.Controls.Add(past); top.Controls.Add(saved);
    past.Click += delegate {
      showSavedRecipients = false; past.BackColor = Green; past.ForeColor = Color.White;
      saved.BackColor = Color.White; saved.ForeColor = Green; RenderRecipientCards();
    };
    saved.Click += delegate {
      showSavedRecipients = true; saved.BackColor = Green; saved.ForeColor = Color.White;
      past.BackColor = Color.White; past.ForeColor = Green; RenderRecipientCards();
    };
    recipientCards = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true, BackColor = Paper };
    // Bringing the fill-docked list to the front makes it dock last, so it takes only the space
    // the top header leaves.
    content.Controls.Add(recipientCards); recipientCards.BringToFront();
    Action layout = delegate {
      int width = content.Width;
      int w = Math.Min(U(650), width - U(24));
      int x = (width - w) / 2;
      caption.SetBounds(x, 0, w, U(26));
      Frame(sendRecipient).SetBounds(x, U(32), w, U(42));
      // The three actions share the column width minus two U(10) gaps. At w = 650 each is 210
      // wide, placed at x, x + 220 and x + 440.
      int actionWidth = (w - U(20)) / 3;
      saveContact.SetBounds(x, U(86), actionWidth, U(36));
      upload.SetBounds(x + actionWidth + U(10), U(86), actionWidth, U(36));
      camera.SetBounds(x + 2 * (actionWidth + U(10)), U(86), actionWidth, U(36));
      past.SetBounds(x, U(134), (w - U(12)) / 2, U(34));
      saved.SetBounds(x + (w + U(12)) / 2, U(134), (w - U(12)) / 2, U(34));
    };
    content.Resize += delegate { layout(); };
    dpiLayouts.Add(layout); layout();
    // Saving a contact is allowed only while the trimmed text passes ValidWatchAddress, and it
    // starts disabled.
    sendRecipient.TextChanged += delegate { saveContact.Enabled = ValidWatchAddress(sendRecipient.Text.Trim()); };
    saveContact.Enabled = false;
    RenderRecipientCards();
  }

  /// <summary>
  /// Rebuilds the cards from scratch for the current view, keeping only entries whose network
  /// matches the wallet network.
  /// </summary>
  void RenderRecipientCards() {
    if (recipientCards == null) return;
    foreach (Control c in Children(recipientCards)) c.Dispose();
    var shown = (showSavedRecipients ? recipients.Saved : recipients.Recent)
      .Where(x => x.Network == WalletNetworkName).ToList();
    if (shown.Count == 0) {
      recipientCards.Controls.Add(new Label { Text = showSavedRecipients ? "No saved contacts" : "No past recipients",
        TextAlign = ContentAlignment.MiddleCenter, Size = new Size(Math.Max(U(100), recipientCards.Width - U(30)), U(55)), ForeColor = Muted,
        Font = PmcTypography.Make(11, FontStyle.Regular) });
      return;
    }
    // Card width is half the list width minus 40, clamped to [160, 300], giving two columns when
    // there is room.
    int width = Math.Min(U(300), Math.Max(U(160), (recipientCards.ClientSize.Width - U(40)) / 2));
    foreach (var item in shown) {
      var card = new PmcButton { Text = item.Name + "\n" + MaskRecipient(item.Address),
        Size = new Size(width, U(78)), Margin = new Padding(U(8)),
        BackColor = Color.White, ForeColor = Green, AccessibleName = "Recipient " + item.Name };
      // Clicking a card fills the recipient box with the full, unmasked address.
      card.Click += delegate { sendRecipient.Text = item.Address; };
      recipientCards.Controls.Add(card);
    }
  }

  /// <summary>
  /// Text longer than 20 characters keeps its first 10 and last 6 characters around an ellipsis, so
  /// a 30-character address shows as 17 characters. Null or shorter text is returned as is.
  /// </summary>
  static string MaskRecipient(string value) {
    return value != null && value.Length > 20 ? value.Substring(0, 10) + "…" + value.Substring(value.Length - 6) : value;
  }

  /// <summary>
  /// Cancelling the name dialog changes nothing. On OK, any saved entry with the same network and
  /// address is replaced, the store is written, and the view switches to saved contacts.
  /// </summary>
  void SaveRecipientContact() {
    string address = sendRecipient.Text.Trim();
    if (!ValidWatchAddress(address)) return;
    using (var dialog = new PmcNameDialog("Save contact", "")) {
      if (dialog.ShowDialog(this) != DialogResult.OK) return;
      recipients.Saved.RemoveAll(x => x.Network == WalletNetworkName && x.Address == address);
      recipients.Saved.Add(new PmcRecipient { Name = dialog.Value, Address = address, Network = WalletNetworkName });
      recipients.Save(RecipientsPath); showSavedRecipients = true; RenderRecipientCards();
    }
  }
  /// <summary>
  /// Loads the store on first use, then moves the address to the front of the recent list. A
  /// matching saved contact's name is used, otherwise "Recent recipient". The list is trimmed to 30
  /// entries and saved.
  /// </summary>
  void RememberRecipient(string address) {
    if (recipients == null) recipients = PmcRecipientStore.Load(RecipientsPath);
    var saved = recipients.Saved.Find(x => x.Network == WalletNetworkName && x.Address == address);
    recipients.Recent.RemoveAll(x => x.Network == WalletNetworkName && x.Address == address);
    recipients.Recent.Insert(0, new PmcRecipient { Name = saved == null ? "Recent recipient" : saved.Name,
      Address = address, Network = WalletNetworkName, UsedUtc = DateTime.UtcNow });
    if (recipients.Recent.Count > 30) recipients.Recent.RemoveRange(30, recipients.Recent.Count - 30);
    recipients.Save(RecipientsPath);
  }
  /// <summary>
  /// The payout address is the part of MiningUser before the first '/', or the whole value when
  /// there is no slash.
  /// </summary>
  string PayoutAddress { get { return S(settings, "MiningUser").Split('/')[0]; } }
  /// <summary>
  /// Only index 1 selects testnet2; any other index, including -1, means mainnet.
  /// </summary>
  string WalletNetworkName { get { return walletNetwork.SelectedIndex == 1 ? "testnet2" : "mainnet"; } }
  string ExplorerRoot {
    get { return "https://explorer.pearlresearch.ai/"; }
  }
  /// <summary>
  /// The query always sends "testnet" for the testnet2 selection.
  /// </summary>
  string NetworkQuery { get { return "?network=" + (WalletNetworkName == "mainnet" ? "mainnet" : "testnet"); } }
}
