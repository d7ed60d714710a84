/*
 * Turns the controller's shared state and an append-only telemetry log into the dashboard's metric
 * cards, share chart and history charts, and tails the miner runtime log into the diagnostics box.
 * History is read incrementally. ReadHistory keeps a byte offset and any unfinished trailing line
 * between calls. RenderCharts then cuts that buffer to the selected time range, and
 * PlotSessionSeries draws each series with breaks between sessions. A second group of methods
 * records grid styles and font sizes once, then rebuilds them when the window's DPI changes, using
 * a timer so the rebuild runs only after DPI events stop arriving. The file also hosts the
 * single-instance entry point, the help page, and live power-profile requests that are written to
 * a request file and confirmed through state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

partial class PmcDashboard
{
    /// <summary>
    /// A card shows a dash instead of an old value once its source is stale. Readings from the
    /// miner's hashrate report need HashUpdatedUtc within 60 seconds, and hardware readings need
    /// UpdatedUtc within 20 seconds. Both timestamps are parsed round-trip, so a trailing Z or
    /// offset is honoured before conversion to UTC.
    /// </summary>
    void UpdateCards()
    {
        var telemetry = D(state, "Telemetry");
        bool mining = live && S(state, "Status") == "Mining";
        DateTime hu;
        // A report stamped 75 seconds ago makes mineFresh false, so hashrate, memory temperature
        // and efficiency show dashes while mining. The card reads zero only when mining is not
        // active.
        bool mineFresh = DateTime.TryParse(S(state, "HashUpdatedUtc"), null, System.Globalization.DateTimeStyles.RoundtripKind, out hu) && (DateTime.UtcNow - hu.ToUniversalTime()).TotalSeconds < 60;
        values["hash"].Text = mining ? (mineFresh ? F(N(state, "HashrateTH"), "0.0") + " TH/s" : "— TH/s") : "0 TH/s";
        notes["hash"].Text = mining ? (mineFresh ? "Latest KRig report" : "Waiting for a fresh KRig report") : "Mining is not active";
        // If UpdatedUtc does not parse, fresh stays false and u keeps its default. The freshness
        // text reads u only when fresh is true.
        bool fresh = false; DateTime u;
        if (DateTime.TryParse(S(state, "UpdatedUtc"), null, System.Globalization.DateTimeStyles.RoundtripKind, out u)) fresh = (DateTime.UtcNow - u.ToUniversalTime()).TotalSeconds < 20;
        values["power"].Text = fresh ? F(N(telemetry, "PowerW"), "0") + " W" : "— W";
        notes["power"].Text = S(state, "PowerPercent") == "" ? "GPU only · waiting for controller" : "Limit " + S(state, "PowerPercent") + "% · GPU only";
        values["core"].Text = fresh ? F(N(telemetry, "TemperatureC"), "0") + " °C" : "— °C";
        notes["core"].Text = "Memory " + (mineFresh ? F(N(state, "MemoryTemperatureC"), "0") : "—") + " °C";
        values["efficiency"].Text = mining && mineFresh ? F(N(state, "EfficiencyGH"), "0") + " GH/W" : "— GH/W";
        notes["efficiency"].Text = "Reported by KRig";
        // Share counts and their notes are shown without any freshness check.
        values["shares"].Text = F(N(state, "Accepted"), "0"); notes["shares"].Text = "Stale " + F(N(state, "Stale"), "0") + " · rejected " + F(N(state, "Rejected"), "0") + " · current run";
        values["util"].Text = fresh ? F(N(telemetry, "UtilizationPercent"), "0") + "%" : "—%"; notes["util"].Text = "Core " + F(N(telemetry, "CoreMHz"), "0") + " MHz";
        values["fan"].Text = fresh ? F(N(telemetry, "FanPercent"), "0") + "%" : "—%"; notes["fan"].Text = "Memory " + F(N(telemetry, "MemoryMHz"), "0") + " MHz";
        // A missing ActiveSeconds counts as zero. For example, 5400 seconds becomes "1.5 h".
        double active = N(state, "ActiveSeconds") ?? 0; values["time"].Text = (active / 3600).ToString("0.0") + " h"; notes["time"].Text = "Local mining time";
        freshness.Text = fresh ? S(state, "GpuName") + " · hardware updated " + u.ToLocalTime().ToString("HH:mm:ss") + " · hashrate reports about every 30 sec" : "Waiting for fresh hardware readings. No estimates are substituted.";
        // The share chart is rebuilt from scratch on every call, so old points never accumulate.
        shares.Series[0].Points.Clear();
        double accepted = N(state, "Accepted") ?? 0, stale = N(state, "Stale") ?? 0, rejected = N(state, "Rejected") ?? 0;
        // The Empty annotation and the points use complementary conditions, so exactly one of them
        // is ever shown.
        shares.Annotations["Empty"].Visible = accepted + stale + rejected <= 0;
        // AddXY returns the index of the new point, which is used straight away to colour that
        // point.
        if (accepted + stale + rejected > 0) { shares.Series[0].Points[shares.Series[0].Points.AddXY("Accepted", accepted)].Color = Green; shares.Series[0].Points[shares.Series[0].Points.AddXY("Stale", stale)].Color = Amber; shares.Series[0].Points[shares.Series[0].Points.AddXY("Rejected", rejected)].Color = System.Drawing.Color.IndianRed; }
    }

    /// <summary>
    /// Reads only the bytes appended since the previous call and turns each complete JSON line into
    /// a Sample. The offset and the leftover fragment carry over between calls.
    /// </summary>
    void ReadHistory()
    {
        string path = Path.Combine(root, "telemetry.jsonl"); if (!File.Exists(path)) return;
        // Opening with ReadWrite and Delete sharing lets the writer keep appending to, replacing
        // or deleting the file while it is read here.
        using (var shared = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // A file shorter than the saved offset has been truncated or replaced. The buffer,
            // offset and fragment are all reset so it is reread from the start.
            if (shared.Length < historyOffset) { historyOffset = 0; history.Clear(); historyFragment = ""; }
            shared.Seek(historyOffset, SeekOrigin.Begin);
            // The position is taken after ReadToEnd, so the next call resumes exactly where this
            // read stopped.
            string chunk; using (var reader = new StreamReader(shared, Encoding.UTF8)) { chunk = reader.ReadToEnd(); historyOffset = shared.Position; }
            // Text after the last newline is an incomplete record, held back and prepended to the
            // next read. For example, "A\nB\nC" parses A and B and keeps "C". With no newline at
            // all, the whole chunk waits.
            chunk = historyFragment + chunk; int last = chunk.LastIndexOf('\n'); if (last < 0) { historyFragment = chunk; return; }
            historyFragment = chunk.Substring(last + 1); foreach (string rawLine in chunk.Substring(0, last).Split('\n'))
            {
                // Each line is parsed on its own. Blank lines, lines whose UpdatedUtc does not
                // parse, and any exception are skipped, so one malformed record does not stop the
                // rest.
                try { if (rawLine.Trim() == "") continue; var state = json.Deserialize<Dictionary<string, object>>(rawLine); DateTime u; if (!DateTime.TryParse(S(state, "UpdatedUtc"), null, System.Globalization.DateTimeStyles.RoundtripKind, out u)) continue; var t = D(state, "Telemetry"); history.Add(new Sample { Time = u.ToUniversalTime(), Mining = S(state, "Status") == "Mining", SessionId = S(state, "SessionId"), Hash = N(state, "HashrateTH"), Power = N(t, "PowerW"), Core = N(t, "TemperatureC"), Memory = N(state, "MemoryTemperatureC"), Fan = N(t, "FanPercent") }); } catch { }
            }
        }
        // Samples are appended in file order, so the oldest sit at the front. After dropping
        // anything older than seven days, 50,120 samples would lose their first 120.
        history.RemoveAll(x => x.Time < DateTime.UtcNow.AddDays(-7)); if (history.Count > 50000) history.RemoveRange(0, history.Count - 50000);
    }

    /// <summary>
    /// Instance wrapper over the static plotter, so every chart series goes through the same
    /// drawing rules.
    /// </summary>
    void Plot(Series series, List<Sample> data, Func<Sample, double?> get)
    {
        PlotSessionSeries(series, data, get);
    }

    /// <summary>
    /// Draws one series thinned to roughly 360 points. Samples at session edges and gaps are always
    /// kept, and synthetic points are added so that starts, stops and reporting gaps appear as
    /// vertical edges or breaks instead of slopes.
    /// </summary>
    public static void PlotSessionSeries(Series series, List<Sample> data, Func<Sample, double?> get)
    {
        // The stride is the integer quotient with a floor of 1. For example, 1000 samples gives a
        // stride of 2 (every second sample), and 300 samples gives 1 (all kept).
        series.Points.Clear(); int every = Math.Max(1, data.Count / 360);
        Sample previous = null;
        for (int i = 0; i < data.Count; i++)
        {
            Sample item = data[i];
            // A neighbour counts as a boundary when mining state or session differs, the samples
            // are more than 45 seconds apart, or the value switches between present and missing.
            bool previousGap = i > 0 && (item.Mining != data[i - 1].Mining || item.SessionId != data[i - 1].SessionId || (item.Time - data[i - 1].Time).TotalSeconds > 45 || get(item).HasValue != get(data[i - 1]).HasValue);
            bool nextGap = i + 1 < data.Count && (item.Mining != data[i + 1].Mining || item.SessionId != data[i + 1].SessionId || (data[i + 1].Time - item.Time).TotalSeconds > 45 || get(item).HasValue != get(data[i + 1]).HasValue);
            // A sample is skipped only when it is neither first nor last, falls off the stride and
            // borders no boundary. This keeps session shapes exact after thinning.
            if (i != 0 && i != data.Count - 1 && i % every != 0 && !previousGap && !nextGap) continue;
            if (previous != null)
            {
                // When mining stops, two points at the stop sample's time draw a vertical drop
                // from the last mining value to zero.
                if (previous.Mining && !item.Mining)
                {
                    AddSessionPoint(series, item.Time, get(previous));
                    AddSessionPoint(series, item.Time, 0);
                }
                else if (!previous.Mining && item.Mining)
                    AddSessionPoint(series, item.Time, 0);
                else if (previous.Mining && item.Mining && previous.SessionId != item.SessionId)
                {
                    AddSessionPoint(series, previous.Time, 0); AddSessionPoint(series, item.Time, 0);
                }
                else if (previous.Mining && item.Mining && previousGap && (item.Time - previous.Time).TotalSeconds > 45)
                {
                    AddSessionPoint(series, previous.Time.AddSeconds(15), null);
                }
            }
            // Idle samples plot as zero whatever they recorded. A missing value while mining
            // becomes an empty point.
            AddSessionPoint(series, item.Time, item.Mining ? get(item) : 0);
            previous = item;
        }
    }

    /// <summary>
    /// X is local time as an OLE Automation date, so the axis shows the user's clock. A null value
    /// is stored as 0 and flagged IsEmpty, so the chart treats it as an empty point rather than a
    /// real zero.
    /// </summary>
    static void AddSessionPoint(Series series, DateTime time, double? value)
    {
        int index = series.Points.AddXY(time.ToLocalTime().ToOADate(), value ?? 0);
        if (value == null) series.Points[index].IsEmpty = true;
    }

    void RenderCharts()
    {
        if (performance == null) return;
        // The range index selects the window: 0 is 15 minutes, 1 is one hour, and 4 is 168 hours
        // (seven days). With no selection (-1), one hour is used.
        double[] hours = { .25, 1, 6, 24, 168 }; DateTime now = DateTime.UtcNow; DateTime cutoff = now.AddHours(-hours[range.SelectedIndex < 0 ? 1 : range.SelectedIndex]);
        var visible = history.FindAll(x => x.Time >= cutoff); var prior = history.FindLast(x => x.Time < cutoff);
        // A copy of the last sample before the cutoff is placed at the cutoff, so lines begin at
        // the left edge with the value in force then.
        if (prior != null) visible.Insert(0, new Sample { Time = cutoff, Hash = prior.Hash, Power = prior.Power, Core = prior.Core, Memory = prior.Memory, Fan = prior.Fan, Mining = prior.Mining, SessionId = prior.SessionId });
        // An idle tail is extended to now, so the zero line reaches the right edge. A mining tail
        // is not extended and ends at its last report.
        if (visible.Count > 0 && !visible[visible.Count - 1].Mining) visible.Add(new Sample { Time = now, Mining = false, SessionId = visible[visible.Count - 1].SessionId });
        performance.Annotations["Empty"].Visible = visible.Count == 0; thermals.Annotations["Empty"].Visible = visible.Count == 0;
        Plot(performance.Series["Hashrate"], visible, x => x.Hash); Plot(performance.Series["GPU power"], visible, x => x.Power);
        Plot(thermals.Series["GPU core"], visible, x => x.Core); Plot(thermals.Series["Memory"], visible, x => x.Memory); Plot(thermals.Series["Fan"], visible, x => x.Fan);
        // Axis bounds are set after all series are plotted so they reflect the final points.
        SetChartBounds(performance); SetChartBounds(thermals);
    }

    /// <summary>
    /// Shows only the last 24,000 bytes of the runtime log, so the first line shown may be partial.
    /// The text is replaced, and the view scrolled to the end, only when it has changed, so an
    /// unchanged log does not reset the caret on every refresh.
    /// </summary>
    void ReadDiagnostics()
    {
        string path = Path.Combine(root, "miner-runtime.log"); if (!File.Exists(path)) return;
        using (var shared = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { shared.Seek(Math.Max(0, shared.Length - 24000), SeekOrigin.Begin); using (var reader = new StreamReader(shared)) { string text = reader.ReadToEnd(); if (text != diagnostics.Text) { diagnostics.Text = text; diagnostics.SelectionStart = diagnostics.TextLength; diagnostics.ScrollToCaret(); } } }
    }

    /// <summary>
    /// A mutex in the Local namespace allows one dashboard per logon session, and a second launch
    /// returns at once. The using block holds the mutex for the whole message loop. Startup
    /// failures are shown in a message box.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        PmcWindowsIdentity.Configure();
        bool created; using (new System.Threading.Mutex(true, "Local\\PearlMiningControlUI", out created)) { if (!created) return; System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.SystemDefault; System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false); try { System.Windows.Forms.Application.Run(new PmcDashboard()); } catch (Exception exception) { System.Windows.Forms.MessageBox.Show("Belterel could not start: " + exception.Message, "Startup error"); } }
    }

    /// <summary>
    /// Records a grid's column and row styles once, as new style objects, so later edits to the
    /// live collections cannot change the saved baseline. DpiChangedAfterParent is looked up by
    /// reflection and subscribed only where the framework defines it.
    /// </summary>
    void CaptureGrid(Control c)
    {
        var grid = c as TableLayoutPanel; if (grid == null || dpiGrids.ContainsKey(grid)) return;
        var spec = new GridSpec(); foreach (ColumnStyle style in grid.ColumnStyles) spec.Columns.Add(new ColumnStyle(style.SizeType, style.Width));
        foreach (RowStyle style in grid.RowStyles) spec.Rows.Add(new RowStyle(style.SizeType, style.Height));
        dpiGrids[grid] = spec; if (typeof(Control).GetEvent("DpiChangedAfterParent") != null) WatchGridDpi(grid);
    }

    /// <summary>
    /// Grid DPI events are ignored until PmcDpi.Ready. After that, restarting the timer folds a
    /// burst of events into one later refresh.
    /// </summary>
    void WatchGridDpi(TableLayoutPanel grid) { grid.DpiChangedAfterParent += delegate(object s, EventArgs e) { if (PmcDpi.Ready) { dpiTransition = true; dpiSettleTimer.Stop(); dpiSettleTimer.Start(); } }; }

    /// <summary>
    /// Rebuilds each captured grid from its saved styles. Absolute sizes are recomputed through U
    /// from the captured values, not the live ones, and percent sizes are copied unchanged.
    /// Disposed grids are skipped.
    /// </summary>
    void RestoreGrids()
    {
        foreach (var entry in dpiGrids)
        {
            TableLayoutPanel grid = entry.Key; if (grid.IsDisposed) continue;
            grid.SuspendLayout();
            try
            {
                grid.ColumnStyles.Clear(); foreach (ColumnStyle style in entry.Value.Columns) grid.ColumnStyles.Add(new ColumnStyle(style.SizeType, style.SizeType == SizeType.Absolute ? U((int)style.Width) : style.Width));
                grid.RowStyles.Clear(); foreach (RowStyle style in entry.Value.Rows) grid.RowStyles.Add(new RowStyle(style.SizeType, style.SizeType == SizeType.Absolute ? U((int)style.Height) : style.Height));
            }
            finally { grid.ResumeLayout(true); }
            grid.PerformLayout();
        }
    }

    /// <summary>
    /// A font is recorded once per control, and never during a restore or DPI transition, so a
    /// temporarily scaled font does not become the baseline. Pixel sizes are converted to points:
    /// 16 px at 96 DPI gives 12 pt. Before PmcDpi.Ready, 96 DPI is assumed.
    /// </summary>
    void CaptureDpiFont(Control c)
    {
        if (restoringFonts || dpiTransition || c.IsDisposed || dpiFonts.ContainsKey(c)) return;
        dpiFonts[c] = new DpiFont { Size = c.Font.Unit == System.Drawing.GraphicsUnit.Pixel ? c.Font.Size * 72 / (PmcDpi.Ready ? PmcDpi.CurrentDpi : 96) : c.Font.SizeInPoints, Style = c.Font.Style, Family = c.Font.FontFamily.Name };
    }

    /// <summary>
    /// Walks the whole control tree, capturing each parent before its children.
    /// </summary>
    void CaptureFieldFonts(Control root)
    {
        foreach (Control child in root.Controls) { CaptureDpiFont(child); CaptureFieldFonts(child); }
    }

    /// <summary>
    /// While restoringFonts is set, CaptureDpiFont ignores the font assignments made here. Families
    /// whose names start with the app's own typeface prefix go through PmcTypography.Make, and
    /// others are rebuilt in pixels from PmcDpi.FontPixels.
    /// </summary>
    void RestoreDpiFonts()
    {
        restoringFonts = true;
        try { foreach (var entry in dpiFonts) if (!entry.Key.IsDisposed) { var f = entry.Value; entry.Key.Font = f.Family.StartsWith("Belterel") ? PmcTypography.Make(f.Size, f.Style) : new System.Drawing.Font(f.Family, PmcDpi.FontPixels(f.Size), f.Style, System.Drawing.GraphicsUnit.Pixel); } }
        finally { restoringFonts = false; }
    }

    /// <summary>
    /// Scales a 96-DPI design value through PmcDpi.U for this form.
    /// </summary>
    int U(int value) { return PmcDpi.U(this, value); }

    /// <summary>
    /// The timer stops itself on its first tick, so each burst of DPI events causes one refresh.
    /// dpiTransition is cleared in finally even if the refresh throws. dpiShown is set only after
    /// the first refresh, which is therefore the only one allowed to resize the window.
    /// </summary>
    void EnableDpiLayout()
    {
        dpiSettleTimer.Tick += delegate { dpiSettleTimer.Stop(); try { RefreshDpiLayout(); } finally { dpiTransition = false; } };
        FormClosed += delegate { dpiSettleTimer.Dispose(); };
        Shown += delegate { RefreshDpiLayout(); dpiShown = true; };
        if (typeof(Form).GetEvent("DpiChanged") != null) WatchFormDpi();
    }

    /// <summary>
    /// Leaving Cancel false lets Windows apply its suggested bounds, and the layout rebuild waits
    /// for the settle timer.
    /// </summary>
    void WatchFormDpi() { DpiChanged += delegate(object s, DpiChangedEventArgs e) { dpiTransition = true; e.Cancel = false; dpiSettleTimer.Stop(); dpiSettleTimer.Start(); }; }

    /// <summary>
    /// The dpiRefreshing guard stops nested refreshes. The scale is device DPI divided by 96, so
    /// 144 DPI gives 1.5.
    /// </summary>
    void RefreshDpiLayout()
    {
        if (dpiRefreshing) return; dpiRefreshing = true;
        float scale = PmcDpi.DeviceDpi(this) / 96f; PmcDpi.CurrentDpi = PmcDpi.DeviceDpi(this); PmcDpi.Ready = true;
        MinimumSize = new System.Drawing.Size(U(900), U(600));
        restoringFonts = true; symmetryBusy = true;
        SuspendLayout();
        try
        {
            // Controls are scaled by the ratio of the new scale to the last applied one: going
            // from 1.5 to 1.25 gives 0.8333. Control.Scale also scales each child's descendants.
            // Only before the first Shown, in the normal window state, is the client size scaled
            // too. It is capped at the working area less U(24), and that cap never falls below
            // U(850) by U(540).
            if (Math.Abs(scale - appliedDpiScale) > .001f) { float factor = scale / appliedDpiScale; appliedDpiScale = scale; foreach (Control child in Children(this)) child.Scale(new System.Drawing.SizeF(factor, factor)); if (!dpiShown && WindowState == System.Windows.Forms.FormWindowState.Normal) { System.Drawing.Rectangle work = System.Windows.Forms.Screen.FromControl(this).WorkingArea; ClientSize = new System.Drawing.Size(Math.Min((int)Math.Round(ClientSize.Width * factor), Math.Max(U(850), work.Width - U(24))), Math.Min((int)Math.Round(ClientSize.Height * factor), Math.Max(U(540), work.Height - U(24)))); if (StartPosition == System.Windows.Forms.FormStartPosition.CenterScreen) CenterToScreen(); } }
            PmcDpi.CurrentDpi = PmcDpi.DeviceDpi(this); PmcDpi.Ready = true;
            RestoreDpiFonts();
            // Registered layout callbacks run after fonts are restored, so they measure with the
            // final fonts.
            foreach (var action in dpiLayouts) action();
            // The wallet header is positioned with fixed design values passed through U.
            Panel walletTitlePanel = (Panel)walletViewTitle.Parent;
            walletTitlePanel.Height = U(124);
            walletViewTitle.SetBounds(0, U(6), walletTitlePanel.Width, U(38));
            walletBack.Top = walletSetupShortcut.Top = U(54);
            walletNetwork.Top = U(56);
            walletMessage.Top = U(100);
            walletMessage.Height = U(24);
            LayoutCompactWalletHome();
            if (walletUnlockButton != null) ArrangeUnlockCard();
            PmcDpi.ReflowFields(this);
            // Grid styles are restored last, after field reflow, so the captured track sizes win.
            RestoreGrids();
        }
        finally { ResumeLayout(true); symmetryBusy = false; dpiRefreshing = false; }
        // Symmetry and metric-label fitting run after layout resumes, so they see final control
        // sizes.
        RefreshSymmetry();
        foreach (Label value in values.Values) FitMetricLabel(value);
        foreach (Label value in poolValues) if (value != null) FitMetricLabel(value);
        Invalidate(true);
    }

    /// <summary>
    /// Builds a help page with six tiles in a two-by-three grid and a hidden reading card. Clicking
    /// a tile swaps the grid for the card showing that topic. Back returns from a topic to the
    /// grid, or from the grid to Settings. The topics, detail and notes arrays are matched by
    /// index.
    /// </summary>
    void BuildHowToGuide()
    {
        Panel page = NewPage("How it works"); page.AutoScroll = false;
        Label title = PageText(page, "How it works", 0, 5, 700, 44, 24);
        Button back = Button("Back", System.Drawing.Color.White, Green); back.SetBounds(740, 5, 180, 46); back.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right; page.Controls.Add(back);
        var grid = new TableLayoutPanel { Bounds = new System.Drawing.Rectangle(0, 80, 935, 450), ColumnCount = 2, RowCount = 3, Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right };
        for (int i = 0; i < 2; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        for (int i = 0; i < 3; i++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333f));
        page.Controls.Add(grid); var reading = new PmcCard { Bounds = new System.Drawing.Rectangle(0, 80, 920, 450), Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right, Visible = false };
        page.Controls.Add(reading); Label text = PageText(reading, "", 28, 24, 850, 390, 14); text.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        string[] topics = { "Start mining", "Payouts", "Power & games", "Your wallet", "Currency & costs", "Troubleshooting" };
        string[] detail = {
            "Start, stop and read your speed", "Address, amount and mining IP", "Change power without restarting", "PIN, password, send and receive",
            "Prices and electricity estimates", "Stale readings and connection issues" };
        string[] notes = {
            "1. Save your payout address and choose a pool. Custom pools need a published TLS address.\n\n2. Press Start mining and approve Windows if asked.\n\n3. The same button becomes Stop mining while running. Press it whenever you want.\n\nMining uses electricity. Speed updates after the miner reports it; a dash means no fresh reading. Belterel uses 0.1% of a full mining cycle for its developer fee. The cycle starts with developer mining, followed by customer mining. Unused customer time is saved across restarts. Short sessions can have a higher effective fee. Nothing is withdrawn from your wallet. Pool and miner fees are separate.",
            "Payout address is where future mining rewards go. Stop mining before changing it.\n\nPayout amount is the pool balance that triggers an automatic payment. Kryptex supplies the allowed limits.\n\nTo change it, enter the public IPv4 address of the worker Kryptex names. This is usually the worker with the most shares in 24 hours.\n\nPool rewards and your on-chain wallet balance are separate.",
            "Settings → Power settings. Choose a section, adjust a slider, then Apply changes.\n\nGPU power, CPU limits, display/sleep settings and priority can update without restarting the miner.\n\nTemperature protection and game pauses remain active. Game-list rescans apply next session.\n\nYour original Windows power settings return when mining pauses or stops. Exclusions take priority over game rules.",
            "An existing local wallet opens with its password. You can add an app PIN for quick access. The app PIN protects wallet viewing. Your wallet password protects the encrypted wallet itself. The lock screen accepts a PIN or a verified local-wallet password.\n\nA watched address cannot spend coins: restore its wallet first.\n\nReceive shows an address and QR code. Use the selected Pearl network.\n\nSend always requires a review and approval. Back up recovery information. This beta has not had an independent wallet security audit.",
            "Choose your display currency and electricity price in Settings. Enter the cost of one kWh from your bill.\n\nGPU-only estimates exclude the CPU, screen and other PC parts. Use measured whole-PC watts if you have them. Standing charges and missing time intervals are excluded.\n\nCoin values are market estimates, not guaranteed sale prices. Cached quotes retain their source currency and timestamp.\n\nWallet settings → Prices lets you add your own CoinMarketCap API key and choose a refresh interval of 1–1440 minutes. Blank keeps the saved key. Provider limits and cooldowns can delay refreshes.",
            "A dash means no fresh reading. Give a new session time to report speed.\n\nIf Kryptex is unavailable, wait and refresh. Other pools may not provide in-app statistics.\n\nStale controller data and temperature warnings stay visible in the mining panel.\n\nSettings → Diagnostics shows local miner output.\n\nContact support@helpdesk.example. Never share a recovery phrase, private key, wallet password or app PIN." };
        // index copies the loop variable because a C# for loop shares one variable across
        // iterations, so the handlers would otherwise all see its final value. Topic 3 lands in
        // column 1, row 1.
        for (int i = 0; i < topics.Length; i++) { int index = i; var tile = new PmcSettingsTile(topics[i], detail[i]) { Dock = System.Windows.Forms.DockStyle.Fill, Margin = new System.Windows.Forms.Padding(0, 0, 16, 16) }; tile.Click += delegate { title.Text = topics[index]; text.Text = notes[index]; grid.Visible = false; reading.Visible = true; }; grid.Controls.Add(tile, i % 2, i / 2); }
        back.Click += delegate { if (reading.Visible) { reading.Visible = false; grid.Visible = true; title.Text = "How it works"; } else ShowPage("Settings"); };
    }

    /// <summary>
    /// Throws while stopping or before a session exists. The command is written to a temporary file
    /// and then swapped in, so the reader never sees a half-written request. Replace is used when
    /// the target exists, because Move fails onto an existing file. The GUID ties the controller's
    /// reply to this request, and the reply is awaited for 30 seconds.
    /// </summary>
    void RequestLiveProfile() {
        if (stopping) throw new InvalidOperationException("Wait for mining to stop before applying changes.");
        string session = S(state, "SessionId");
        if (string.IsNullOrEmpty(session)) throw new InvalidOperationException("The mining session is not ready yet.");
        string id = Guid.NewGuid().ToString();
        var command = new Dictionary<string, object> { { "SessionId", session }, { "Action", "apply-profile" }, { "RequestId", id } };
        string temp = RequestFile + ".ui.tmp"; File.WriteAllText(temp, json.Serialize(command));
        if (File.Exists(RequestFile)) File.Replace(temp, RequestFile, null); else File.Move(temp, RequestFile);
        pendingProfileRequest = id; profileRequestDeadline = DateTime.UtcNow.AddSeconds(30);
        ProfileFeedback("Applying power settings… mining keeps running.");
    }

    /// <summary>
    /// An empty pendingProfileRequest means nothing is awaited. A matching reply is checked first,
    /// so a reply that arrives together with loss of the live connection still reports its result.
    /// Otherwise the request is cleared when the controller goes offline or the 30-second deadline
    /// passes.
    /// </summary>
    void CheckLiveProfileFeedback() {
        if (pendingProfileRequest == "") return;
        if (S(state, "ProfileRequestId") == pendingProfileRequest) {
            string error = S(state, "ProfileRequestError");
            ProfileFeedback(error == "" ? "Power settings applied. Mining was not restarted. Game lists update next start." : "Saved, but not applied: " + error);
            pendingProfileRequest = "";
        } else if (!live) { pendingProfileRequest = ""; ProfileFeedback("Saved. These settings will apply next time you start mining."); }
        else if (DateTime.UtcNow > profileRequestDeadline) { pendingProfileRequest = ""; ProfileFeedback("Saved. The controller has not confirmed the live change; check the current power reading."); }
    }

    /// <summary>
    /// A snapshot of direct children only.
    /// </summary>
    static List<Control> Children(Control parent) { var result = new List<Control>(); foreach (Control child in parent.Controls) result.Add(child); return result; }

    /// <summary>
    /// Returns the enclosing PmcField when the input sits directly inside one, and otherwise the
    /// input itself.
    /// </summary>
    static Control Frame(Control input) { return input.Parent is PmcField ? input.Parent : input; }
}
