/*
 * Builds and drives the main window of a local mining-and-wallet controller. The constructor
 * creates the shared input controls and loads settings JSON from the application folder. It then
 * lays out a sidebar and header and runs a fixed sequence of page builders, then starts a
 * 1.5-second refresh timer once the window is shown. Pages are panels registered by name in a
 * shared dictionary, and ShowPage makes one of them visible while keeping the header buttons on
 * top. The static helpers S, N, D and F read loosely typed JSON dictionaries with invariant
 * culture, and RefreshCostCards turns settings, recorded history and live telemetry into
 * electricity cost figures.
 */
using Microsoft.Win32;
using System;
using System.Web.Script.Serialization;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;

public partial class PmcDashboard : Form {
    /// <summary>
    /// Fills the three Overview cost cards (live cost, 24-hour energy, 24-hour cost) with their
    /// notes, and switches the Overview layout when a tariff is added or removed.
    /// </summary>
    private void RefreshCostCards() {
        // The cost cards are not built yet, so there is nothing to fill.
        if (costValues[0] == null) return;
        bool rateSet = settings.ContainsKey("ElectricityPerKwh");
        // The layout only changes when tariff presence differs from the last applied state, so
        // repeated timer ticks do not keep resetting the scroll position.
        if (costLayoutEnabled != rateSet) {
            System.Windows.Forms.Panel overview = pages["Overview"];
            overview.AutoScrollPosition = new Point(0, 0);
            costLayoutEnabled = rateSet;
            costSection.Visible = rateSet;
            if (!noScrollMenusReady) {
                foreach (KeyValuePair<Control, int> placed in costChartPositions) {
                    // Each recorded base offset is pushed down by 530 with a tariff or 310 without
                    // one. For example, a base of 100 gives a Top of 630 or 410.
                    placed.Key.Top = placed.Value + (rateSet ? 530 : 310);
                }
            }
            if (simpleOverviewReady) ReflowSimpleOverview();
        }
        if (!rateSet) return;
        // Power source priority: the entered wattage when UseMeasuredPower is exactly "True".
        // Otherwise the latest history sample that was mining and has a power value. Otherwise
        // nothing yet.
        bool measured = S(settings, "UseMeasuredPower") == "True";
        double? measuredPower = measured ? N(settings, "MeasuredPowerWatts") : null;
        double? livePower = measuredPower;
        Sample lastMining = history.FindLast(delegate(Sample x) { return x.Mining && x.Power.HasValue; });
        if (!livePower.HasValue && lastMining != null) livePower = lastMining.Power;
        Dictionary<string, object> telemetry = D(state, "Telemetry");
        // When not in measured mode and the controller reports live mining, the current telemetry
        // draw replaces the history value. An entered wattage is never overridden.
        if (!measured && live && S(state, "Status") == "Mining") {
            double? currentDraw = N(telemetry, "PowerW");
            if (currentDraw.HasValue) livePower = currentDraw;
        }
        // Energy over the last 24 hours from recorded history. The measured wattage is passed
        // along, and it is null outside measured mode.
        double day = RecordedKwh(history, DateTime.UtcNow.AddHours(-24), DateTime.UtcNow, measuredPower);
        // If the tariff key exists but does not parse as a finite number, the rate falls back to
        // 0, so every cost shows as zero.
        decimal rate = (decimal)(N(settings, "ElectricityPerKwh") ?? 0);
        // The cost per hour is kilowatts times the rate. For example, 250 W at 0.30 per kWh gives
        // 0.25 × 0.30 = 0.075.
        costValues[0].Text = !rateSet ? "Set tariff" : livePower.HasValue ? Money((decimal)(livePower.Value / 1000.0) * rate) : "No reading";
        // Formatted with invariant culture and three decimals, so 1.2 becomes "1.200 kWh" whatever
        // the user's locale.
        costValues[1].Text = day.ToString("0.000", CultureInfo.InvariantCulture) + " kWh";
        costValues[2].Text = rateSet ? Money((decimal)day * rate) : "Set tariff";
        costNotes[0].Text = livePower.HasValue
            ? livePower.Value.ToString("0") + " W · " + (measured ? "your measured power" : "latest mining GPU reading")
            : "Waiting for mining power data";
        costNotes[1].Text = "Missing intervals excluded";
        costNotes[2].Text = rateSet ? Money(rate) + " / kWh" : "Settings → Prices & electricity";
        costStatus.Text = (measured
            ? "Whole-PC estimate using your entered wattage"
            : "GPU-only estimate; other PC power excluded") + " · local recorded sessions only · standing charges excluded";
    }
    /// <summary>
    /// Status, control-request and settings files all live beside the executable in the application
    /// base directory.
    /// </summary>
    private string StatusFile { get { return Path.Combine(root, "mining-status.json"); } }
    private string RequestFile { get { return Path.Combine(root, "mining-control-request.json"); } }
    private string SettingsFile { get { return Path.Combine(root, "customer-settings.json"); } }
    /// <summary>
    /// Returns an empty string for a null dictionary, a missing key or a null value. Otherwise it
    /// converts the value with invariant culture, so numbers always use a dot.
    /// </summary>
    private static string S(Dictionary<string, object> d, string k) { return d != null && d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k], CultureInfo.InvariantCulture) : ""; }
    /// <summary>
    /// Parses the string from S as a float with invariant culture and returns null for anything
    /// unparseable, NaN or infinite. "1e3" gives 1000, while "1,000" gives null because thousands
    /// separators are not allowed.
    /// </summary>
    private static double? N(Dictionary<string, object> d, string k) { double v; return double.TryParse(S(d, k), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v) ? v : (double?)null; }
    /// <summary>
    /// The as-cast yields null when the value exists but is not a nested JSON object.
    /// </summary>
    private static Dictionary<string, object> D(Dictionary<string, object> d, string k) { return d != null && d.ContainsKey(k) ? d[k] as Dictionary<string, object> : null; }
    /// <summary>
    /// Missing numbers are shown as an em dash rather than a zero.
    /// </summary>
    private static string F(double? n, string format = "0.0") { return n.HasValue ? n.Value.ToString(format, CultureInfo.InvariantCulture) : "—"; }
    /// <summary>
    /// AutoSize is off, so callers must set bounds. UseMnemonic is off, so an ampersand in the text
    /// is shown literally.
    /// </summary>
    private static Label Label(string text, int size, Color color) { return new Label { Text = text, Font = PmcTypography.Make(size, FontStyle.Regular), ForeColor = color, AutoSize = false, UseMnemonic = false }; }
    /// <summary>
    /// A request for an Ink background with white text is swapped to Green. That is how the Ink
    /// "Start mining" button ends up green.
    /// </summary>
    private static Button Button(string text, Color back, Color fore) { PmcButton b = new PmcButton { Text = text, BackColor = back == Ink && fore == Color.White ? Green : back, ForeColor = fore, Font = PmcTypography.Make(10, FontStyle.Bold) }; return b; }
    /// <summary>
    /// Throws if the file is missing or holds malformed JSON. Callers decide whether to check
    /// existence first.
    /// </summary>
    private Dictionary<string, object> ReadJson(string path) { return json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)); }
    /// <summary>
    /// Scans every running process for the id, disposing each handle as it is checked, and returns
    /// on the first match.
    /// </summary>
    private bool ProcessExists(int id) { foreach (Process p in Process.GetProcesses()) { bool ours = p.Id == id; p.Dispose(); if (ours) return true; } return false; }
    /// <summary>
    /// Replaces the whole settings dictionary. With no file it becomes empty, so every key lookup
    /// such as the tariff check fails.
    /// </summary>
    private void LoadSettings() { settings = File.Exists(SettingsFile) ? ReadJson(SettingsFile) : new Dictionary<string, object>(); }
    /// <summary>
    /// Shared controls are created before any page builder runs, because the builders place these
    /// same instances on their pages.
    /// </summary>
    public PmcDashboard() {
        root = AppDomain.CurrentDomain.BaseDirectory;
        pageHost = new Panel(); timer = new Timer(); dpiSettleTimer = new Timer { Interval = 250 }; updateTimer = new Timer { Interval = 60000 };
        currencyChoice = new ModernComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; range = new ModernComboBox(); poolChoice = new ModernComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; walletNetwork = new ModernComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        profileSlot = new ModernComboBox(); gameProfileSlot = new ModernComboBox(); overviewProfileSlot = new ModernComboBox(); priorityChoice = new ModernComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        electricityRate = new NumericUpDown(); measuredWatts = new NumericUpDown(); payoutAmount = new NumericUpDown { DecimalPlaces = 8, Maximum = 100000000 }; sendAmount = new NumericUpDown(); sendFee = new NumericUpDown(); priceRefreshMinutes = new NumericUpDown { Minimum = 1, Maximum = 1440 };
        gpuLimit = new NumericUpDown(); cpuLimit = new NumericUpDown(); displayMinutes = new NumericUpDown(); sleepMinutes = new NumericUpDown(); pauseTemp = new NumericUpDown(); resumeTemp = new NumericUpDown(); resumeDelay = new NumericUpDown();
        useMeasuredPower = new PmcToggle(); enableElectricity = new PmcToggle(); preventSleep = new PmcToggle(); keepDisplay = new PmcToggle(); disableSaver = new PmcToggle(); automaticUpdates = new PmcToggle();
        miningAddress = new TextBox(); pool = new TextBox(); payoutIp = new TextBox(); profileName = new TextBox { MaxLength = 40 }; receiveAddress = new TextBox(); sendRecipient = new TextBox(); marketKeyInput = new TextBox(); walletPinInput = new TextBox { UseSystemPasswordChar = true, Tag = "HideAll" };
        diagnostics = new RichTextBox(); launcherList = new CheckedListBox(); pauseGames = new ListBox(); excludeGames = new ListBox(); customFolders = new ListBox(); discoveredLibraries = new ListBox();
        receiveQr = new PictureBox(); receiveDisplay = new PmcAddressDisplay(); walletHomeAddress = new PmcAddressDisplay(); walletHistory = new DataGridView(); walletBody = new Panel(); walletActivity = new Panel();
        // The fee tiers are ordered from highest to lowest per-unit amount.
        launchError = pendingProfileRequest = feeNetwork = historyFragment = ""; feeRates = new[] { 0.0001M, 0.00005M, 0.00001M };
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        // Settings are loaded before any page is built.
        LoadSettings();
        Text = "Belterel — Mining & Wallet"; AutoScaleMode = AutoScaleMode.None; Font = PmcTypography.Make(9, FontStyle.Regular); ClientSize = new Size(1190, 850); MinimumSize = new Size(1000, 720); StartPosition = FormStartPosition.CenterScreen; BackColor = Paper;
        // A missing or unreadable icon file is ignored, and the window keeps the default icon.
        try { Icon = new Icon(Path.Combine(root, "belterel.ico"), new Size(32, 32)); } catch { }
        Panel side = new Panel { Dock = DockStyle.Left, Width = 188, BackColor = Color.White }; Controls.Add(side);
        BuildBelterelBrand(side);

        // Navigation buttons are 43 px tall with 6 px gaps, so they sit at y 237, 286 and 335.
        // "Mining" opens the page keyed "Overview", and navigationButtons is keyed by that page
        // name.
        int y = 237;
        foreach (string item in new[] { "Mining", "Wallet", "Settings" }) {
            string group = item;
            string page = item == "Mining" ? "Overview" : item;
            Button b = Button(group, Color.White, Ink);
            b.TextAlign = ContentAlignment.MiddleLeft;
            b.SetBounds(14, y, 160, 43);
            b.Click += delegate { ShowPage(page); };
            side.Controls.Add(b);
            navigationButtons[page] = b;
            y += 49;
        }
        Label tip = Label("BELTEREL · LOCAL BETA 0.6\nLocal data. Your wallet.\nIndependent of Pearl / Kryptex.", 8, Color.FromArgb(164, 164, 175));
        tip.SetBounds(22, 740, 150, 72);
        tip.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        tip.Text = "";
        tip.Visible = false;
        side.Controls.Add(tip);

        Panel main = new Panel { Dock = DockStyle.Fill, Padding = new Padding(26, 18, 26, 18) };
        Controls.Add(main);
        main.BringToFront();
        Panel header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Paper };
        main.Controls.Add(header);
        PmcCard state = new PmcCard { Size = new Size(512, 60), BackColor = Color.FromArgb(225, 244, 234) };
        header.Controls.Add(state);
        Label kind = Label("MINING", 8, Green);
        kind.SetBounds(20, 12, 400, 22);
        kind.Visible = false;
        state.Controls.Add(kind);
        status = Label("Reading controller…", 20, Ink);
        status.SetBounds(20, 34, 530, 40);
        status.TextAlign = ContentAlignment.MiddleLeft;
        status.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        state.Controls.Add(status);
        stateDetail = Label("", 9, Muted);
        stateDetail.SetBounds(20, 81, 530, 33);
        stateDetail.Anchor = status.Anchor;
        state.Controls.Add(stateDetail);
        start = Button("Start mining", Ink, Color.White);
        stop = Button("Stop", Color.FromArgb(40, 67, 54), Color.White);
        start.SetBounds(725, 40, 210, 46);
        stop.SetBounds(845, 40, 90, 46);

        start.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        stop.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        state.Controls.Add(start);
        stop.Visible = false;
        // Start acts as a toggle. It is ignored while a stop is in progress or until the launch
        // window in launchingUntil has passed, and while mining is live it requests a stop
        // instead.
        start.Click += delegate { if (!stopping && DateTime.UtcNow >= launchingUntil) { if (live) RequestStop(); else StartMining(); } };
        stop.Click += delegate { RequestStop(); };
        miningSettingsShortcut = Button("Payout address", Color.White, Green);
        miningSettingsShortcut.SetBounds(510, 40, 170, 46);
        miningSettingsShortcut.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Toggles between the payout settings page and the Overview, depending on which is
        // currently visible.
        miningSettingsShortcut.Click += delegate { ShowPage(pages["Mining settings"].Visible ? "Overview" : "Mining settings"); };
        state.Controls.Add(miningSettingsShortcut);
        pageHost.Dock = DockStyle.Fill;
        pageHost.Padding = new Padding(0, 18, 0, 0);
        main.Controls.Add(pageHost);
        pageHost.BringToFront();

        // Builder order matters. ShowPage("Overview") needs the page dictionary filled and
        // miningSettingsShortcut created, so it runs only after the builders.
        BuildSimpleOverview();
        BuildPayoutHub();
        BuildPowerProfiles();
        BuildWalletNativeLayout();
        BuildDiagnostics();
        BuildAppAccess();
        BuildPriceSettings();
        BuildUpdateSettings();
        BuildHowToGuide();
        BuildSupport();
        BuildSettingsHub();
        BuildWalletLockScreen();
        SimplifyMenus();
        BuildPriceApiWalletsAndRecipients();
        ShowPage("Overview");
        StyleAllPages();
        updatePoolFieldVisibility();
        MinimalChrome();
        BuildBugReporting();
        BuildWindowChrome();
        EnableSymmetry();
        EnableDpiLayout();
        EnableFirstRun();

        // The first refresh runs when the window is shown and only then does the 1500 ms timer
        // start, so no tick fires before the form is visible.
        timer.Interval = 1500;
        timer.Tick += delegate { RefreshDashboard(); };
        Shown += delegate { RefreshDashboard(); timer.Start(); };

        // Closing is refused while a wallet operation runs. While mining is live it is also
        // refused, the closing flag is set and a single stop is requested. During the launch
        // window it is refused and flagged the same way.
        FormClosing += delegate(object sender, FormClosingEventArgs e) {
            if (walletBusy) {
                e.Cancel = true;
                walletMessage.Text = "Wait for the current wallet operation to finish before closing.";
                return;
            }
            if (live) {
                e.Cancel = true;
                closing = true;
                if (!stopping) RequestStop();
                return;
            }
            if (DateTime.UtcNow < launchingUntil) {
                e.Cancel = true;
                closing = true;
            }
        };
    }
    /// <summary>
    /// Registers the page under its name in the shared dictionary and adds it to the host. A later
    /// call with the same name replaces the dictionary entry.
    /// </summary>
    private Panel NewPage(string name) {
        Panel p = new PmcPagePanel { Dock = DockStyle.Fill, AutoScroll = false, BackColor = Paper };
        pages[name] = p;
        pageHost.Controls.Add(p);
        return p;
    }
    private void ShowPage(string name) {
        // The return target is read before visibility changes below, so it reflects the page the
        // user came from.
        if (name == "Mining settings" && payoutBack != null) {
            payoutReturnPage = pages.ContainsKey("Settings") && pages["Settings"].Visible ? "Settings" : "Overview";
            payoutBack.Text = payoutReturnPage == "Settings" ? "‹  Settings" : "Back to mining";
        }
        UpdateBelterelNavigation(name);
        // A locked wallet shows the privacy lock and abandons the switch, leaving the current page
        // visible. Otherwise the overlay is hidden and every other top-level control is
        // re-enabled.
        if (walletLockOverlay != null) {
            if (name == "Wallet" && WalletPrivacyLocked) {
                ShowWalletPrivacyLock();
                return;
            }
            walletLockOverlay.Visible = false;
            foreach (Control child in Controls) if (!object.ReferenceEquals(child, walletLockOverlay)) child.Enabled = true;
        }
        miningSettingsShortcut.Visible = false;
        miningSettingsShortcut.Text = name == "Mining settings" ? "‹ Dashboard" : "Payout address";
        // Exactly one page stays visible. The name must be a registered key, or the lookup on the
        // next line throws after all pages have already been hidden.
        foreach (var item in pages) item.Value.Visible = item.Key == name;
        pages[name].BringToFront();
        if (name == "Wallet" && walletLayoutReady) OnWalletVisible();
        // The header buttons are raised after the page so the page panel never covers them.
        miningSettingsShortcut.BringToFront();
        start.BringToFront();
        stop.BringToFront();
        if (name == "Overview") RefreshPoolTimer();
        if (symmetryReady) RefreshSymmetry();
    }
}
