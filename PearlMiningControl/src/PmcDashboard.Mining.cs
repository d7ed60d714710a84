/*
 * Builds the overview, settings, support and diagnostics pages, and drives the mining session from
 * the buttons and state on them. StartMining launches an elevated PowerShell engine script and
 * hands it this process id. RequestStop asks the engine to stop by writing a JSON request that
 * carries the current session id. RefreshDashboard, called on each timer tick, reads the engine's
 * JSON status file and derives the live, stopping, launching and closing states from it, then
 * refreshes the cards, charts and start button. The fields state, live, stopping, closing, stopAt
 * and launchingUntil carry these states between the methods, and UpdateMiningButton turns them
 * into the button's text and enabled state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using AForge.Video;
using AForge.Video.DirectShow;
using QRCoder;
using ZXing;

public partial class PmcDashboard : Form, IBelterelWindowFrame {
    /// <summary>
    /// Each card's value label and note label are stored in values and notes under its short key,
    /// so other methods can update a card by key without holding the controls.
    /// </summary>
    private void BuildOverview() {
        Panel p = NewPage("Overview");
        Label h = Label("Your rig, at a glance.", 18, Ink); h.SetBounds(0,0,500,34); p.Controls.Add(h);
        BuildOverviewProfiles(p);
        // Keeps the heading clear of the profile controls: its width ends 14 pixels before
        // overviewProfileSlot but never drops below 160 pixels.
        p.Resize += delegate { h.Width = Math.Max(160, overviewProfileSlot.Left - 14); };
        freshness = Label("Live hardware readings · hashrate follows KRig’s reports", 9, Muted); freshness.SetBounds(0,39,720,26); p.Controls.Add(freshness);
        TableLayoutPanel grid = new TableLayoutPanel { Location=new Point(0,79), Size=new Size(943,200),
            ColumnCount=4, RowCount=2, Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right };
        for (int c=0;c<4;c++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));
        for (int r=0;r<2;r++) grid.RowStyles.Add(new RowStyle(SizeType.Percent,50));
        // keys and labels are parallel arrays matched by index. Card i goes to column i%4 and row
        // i/4, so i=5 ("util") lands in column 1, row 1.
        string[] keys={"hash","power","core","efficiency","shares","util","fan","time"};
        string[] labels={"HASHRATE","GPU POWER","GPU TEMPERATURE","EFFICIENCY","ACCEPTED SHARES","GPU UTILIZATION","FAN SPEED","ACTIVE MINING"};
        for (int i=0;i<keys.Length;i++) { PmcCard card=new PmcCard(); card.Dock=DockStyle.Fill; card.Margin=new Padding(0,0,10,10); card.Padding=new Padding(16,10,13,10);
            Label cap=Label(labels[i],8,Muted); cap.Dock=DockStyle.Top; cap.Height=17; Label v=Label("—",20,Ink); v.Dock=DockStyle.Top; v.Height=35;
            v.Font=PmcTypography.Make(20f, FontStyle.Bold);
            // Refitting on both text and size changes lets long values shrink as soon as they
            // arrive and again when the card is resized.
            v.TextChanged += delegate { FitMetricLabel(v); };
            v.SizeChanged += delegate { FitMetricLabel(v); };
            Label note=Label("Waiting for data",8,Muted); note.Dock=DockStyle.Bottom; note.Height=16;
            // WinForms docks the last-added control first, so adding in the order note, v, cap
            // puts the caption at the very top and the value directly under it.
            card.Controls.AddRange(new Control[]{note,v,cap}); values[keys[i]]=v; notes[keys[i]]=note; grid.Controls.Add(card,i%4,i/4); }
        p.Controls.Add(grid);
        Label chartTitle=Label("Performance history",13,Ink); chartTitle.SetBounds(0,291,360,25); p.Controls.Add(chartTitle);
        // Index 1 makes "1 hour" the default range, and each change of selection redraws the
        // charts.
        range.DropDownStyle=ComboBoxStyle.DropDownList; range.Items.AddRange(new object[]{"15 minutes","1 hour","6 hours","24 hours","7 days"}); range.SelectedIndex=1; range.SetBounds(790,288,142,29);
        range.Anchor=AnchorStyles.Top|AnchorStyles.Right;
        range.SelectedIndexChanged += delegate { RenderCharts(); }; p.Controls.Add(range);
        TableLayoutPanel charts=new TableLayoutPanel{Location=new Point(0,329),Size=new Size(943,362),ColumnCount=2,RowCount=2,Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right};
        charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,69)); charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,31));
        charts.RowStyles.Add(new RowStyle(SizeType.Percent,50)); charts.RowStyles.Add(new RowStyle(SizeType.Percent,50));
        // The last AddSeries argument puts that series on the secondary (right-hand) Y axis, so
        // watts and percent get their own scale.
        performance=MakeChart("Hashrate & GPU power","TH/s","W"); AddSeries(performance,"Hashrate",Green,false); AddSeries(performance,"GPU power",Amber,true);
        thermals=MakeChart("Temperatures & fan","°C","%"); AddSeries(thermals,"GPU core",Green,false); AddSeries(thermals,"Memory",Color.FromArgb(103,147,202),false); AddSeries(thermals,"Fan",Amber,true);
        shares=new Chart{Dock=DockStyle.Fill,BackColor=Color.White,Margin=new Padding(10,0,10,10)}; shares.ChartAreas.Add(new ChartArea("main")); shares.Titles.Add(new Title("Current run shares",Docking.Top,PmcTypography.Make(10,FontStyle.Regular),Ink)); shares.Legends.Add(new Legend{Docking=Docking.Bottom,Font=PmcTypography.Make(8,FontStyle.Regular)});
        // Tooltips show each slice's axis label and its Y value, because the slice labels
        // themselves are disabled.
        Series sr=new Series("Shares"){ChartType=SeriesChartType.Doughnut,ChartArea="main"}; sr["DoughnutRadius"]="75"; sr["PieLabelStyle"]="Disabled"; sr.ToolTip="#AXISLABEL: #VALY"; shares.Series.Add(sr);
        AddEmptyNotice(shares,"No shares in the current run");
        PmcCard tip=new PmcCard(); tip.Dock=DockStyle.Fill; tip.BackColor=Color.FromArgb(232,246,238); tip.Margin=new Padding(10,0,10,10); tip.Padding=new Padding(18);
        Label tipText=Label("YOUR GPU COMES FIRST\n\nGame / app priority\nProfile GPU limit · 100% idle\nProfile temperature pause\nLocal protection\nManual start only",9,Ink); tipText.Dock=DockStyle.Fill; tip.Controls.Add(tipText);
        charts.Controls.Add(performance,0,0); charts.Controls.Add(thermals,0,1); charts.Controls.Add(shares,1,0); charts.Controls.Add(tip,1,1); p.Controls.Add(charts);
        Label chartNote=Label("Charts show mining sessions only: zero while inactive; unknown readings are gaps. GPU watts exclude the rest of the PC.",8,Muted); chartNote.SetBounds(0,701,930,27); chartNote.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; p.Controls.Add(chartNote);
        BuildPoolProgress(p);
    }

    /// <summary>
    /// Both Y axes start at zero. The X axis shows OLE-automation dates as HH:mm, and axis labels
    /// shrink from 8 pt to 7 pt when they don't fit.
    /// </summary>
    private Chart MakeChart(string title,string left,string right) { Chart c=new Chart{Dock=DockStyle.Fill,BackColor=Color.White,Margin=new Padding(0,0,0,10)}; ChartArea a=new ChartArea("main"); a.BackColor=Color.White;
        a.AxisX.LabelStyle.Format="HH:mm"; a.AxisX.LabelStyle.Font=PmcTypography.Make(8,FontStyle.Regular); a.AxisY.LabelStyle.Font=PmcTypography.Make(8,FontStyle.Regular); a.AxisY2.LabelStyle.Font=PmcTypography.Make(8,FontStyle.Regular);
        a.AxisY.Title=left; a.AxisY2.Title=right; a.AxisY.Minimum=0; a.AxisY2.Minimum=0; a.AxisY2.Enabled=AxisEnabled.True; a.AxisX.IsLabelAutoFit=true;
        a.AxisX.LabelAutoFitMinFontSize=7; a.AxisX.LabelAutoFitMaxFontSize=8; a.AxisX.LabelAutoFitStyle=LabelAutoFitStyles.DecreaseFont;
        a.AxisY.LabelStyle.Format="0.#"; a.AxisY2.LabelStyle.Format="0.#"; a.AxisY.IsLabelAutoFit=true; a.AxisY2.IsLabelAutoFit=true;
        a.AxisY.LabelAutoFitMinFontSize=7; a.AxisY2.LabelAutoFitMinFontSize=7; a.AxisY.LabelAutoFitMaxFontSize=8; a.AxisY2.LabelAutoFitMaxFontSize=8;
        a.AxisX.MajorGrid.Enabled=false; a.AxisY.MajorGrid.LineColor=Line; a.AxisY2.MajorGrid.Enabled=false; a.AxisX.LineColor=Line; a.AxisY.LineColor=Line; a.AxisY2.LineColor=Line;
        c.ChartAreas.Add(a); c.Titles.Add(new Title(title,Docking.Top,PmcTypography.Make(10,FontStyle.Regular),Ink)); c.Legends.Add(new Legend{Docking=Docking.Bottom,Font=PmcTypography.Make(8,FontStyle.Regular)});
        AddEmptyNotice(c,"Start mining to collect history"); return c; }
    private void AddEmptyNotice(Chart chart,string text) {
        // The annotation's coordinates are percentages of the chart, so X=10 with Width=80 centres
        // it horizontally. The name "Empty" lets other code find this notice.
        chart.Annotations.Add(new TextAnnotation{Name="Empty",Text=text,X=10d,Y=40d,Width=80d,Height=20d,ForeColor=Muted,
            Font=PmcTypography.Make(9f,FontStyle.Regular),Alignment=ContentAlignment.MiddleCenter});
    }
    private void AddSeries(Chart c,string name,Color color,bool right) {
        Series s=new Series(name){ChartType=SeriesChartType.Line,BorderWidth=2,Color=color,XValueType=ChartValueType.DateTime,YAxisType=right?AxisType.Secondary:AxisType.Primary};
        // Empty points are drawn transparent, so unknown readings appear as gaps in the line
        // rather than as drops to zero.
        s.EmptyPointStyle.Color=Color.Transparent;
        // The bounds are recomputed after every series is added, so a new chart gets valid axis
        // ranges before any data arrives.
        c.Series.Add(s); SetChartBounds(c); }

    // Keep long approximate rates readable without obscuring useful units.
    public static void FitMetricLabel(Label label) {
        // Skips labels that are not yet laid out; measuring against a near-zero client size would
        // force the minimum font.
        if (label.ClientSize.Width < 4 || label.ClientSize.Height < 4) return;
        // Tries 25 sizes, from 20 pt down to 8 pt in half-point steps. The first size whose
        // single-line text fits within the client area, less 4 pixels of width and 2 of height,
        // wins, and 8 pt is taken even if it still overflows.
        for (float size = 20f; size >= 8f; size -= .5f) {
            Font font = PmcTypography.Make(size, FontStyle.Bold);
            Size measured = TextRenderer.MeasureText(
                label.Text, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
            if ((measured.Width <= label.ClientSize.Width - 4 &&
                measured.Height <= label.ClientSize.Height - 2) || size == 8f) {
                // When the winning size matches the current font within 0.1 pt, the candidate is
                // disposed and the font is left unchanged. This avoids a needless font swap and
                // the resize events it can cause.
                if (Math.Abs(label.Font.SizeInPoints - font.SizeInPoints) < .1f) font.Dispose();
                else label.Font = font;
                return;
            }
            // Each rejected candidate font is disposed before the next, smaller size is tried.
            font.Dispose();
        }
    }

    public static void SetChartBounds(Chart chart) {
        // The X range covers every finite X value across all series. Each Y maximum uses only
        // non-empty, finite points on its own axis.
        double left = double.PositiveInfinity, right = double.NegativeInfinity; double yMax = 0, y2Max = 0;
        foreach (Series series in chart.Series) foreach (DataPoint point in series.Points) {
            double xValue = point.XValue;
            if (!double.IsNaN(xValue) && !double.IsInfinity(xValue)) {
                left = Math.Min(left, xValue); right = Math.Max(right, xValue); }
            if (!point.IsEmpty) foreach (double rawValue in point.YValues) {
                double value = rawValue;
                if (double.IsNaN(value) || double.IsInfinity(value)) continue;
                if (series.YAxisType == AxisType.Secondary) y2Max=Math.Max(y2Max,value); else yMax=Math.Max(yMax,value);
            }
        }
        // A chart with no points shows the 15 minutes ending now. OLE-automation dates count in
        // days, hence TotalDays.
        if (double.IsInfinity(left)) { right=DateTime.Now.ToOADate(); left=right-TimeSpan.FromMinutes(15).TotalDays; }
        // A span shorter than 30 seconds is widened to 30 seconds around its centre. A single
        // point at time t gives an axis from t−15 s to t+15 s.
        if (right-left<TimeSpan.FromSeconds(30).TotalDays) {
            double center=(left+right)/2;
            left=center-TimeSpan.FromSeconds(15).TotalDays; right=center+TimeSpan.FromSeconds(15).TotalDays;
        }
        ChartArea area=chart.ChartAreas[0];
        area.AxisX.Minimum=left; area.AxisX.Maximum=right;
        // Adds 10% headroom and rounds up, with a floor of 1. For example, yMax 4.2 becomes
        // ceiling(4.62) = 5, and an all-zero series gives 1.
        area.AxisY.Minimum=0; area.AxisY.Maximum=Math.Max(1,Math.Ceiling(yMax*1.10));
        area.AxisY2.Minimum=0; area.AxisY2.Maximum=Math.Max(1,Math.Ceiling(y2Max*1.10));
        // The secondary X axis is kept identical to the primary so that both axes line up.
        area.AxisX2.Minimum=left; area.AxisX2.Maximum=right;
    }

    private void BuildSettings() { Panel p=NewPage("Mining settings");
        Label h=Label("Pool & payout address",20,Ink); h.SetBounds(0,8,820,40); p.Controls.Add(h);
        Label b=Label("Your payout address stays on this device. Never enter a recovery phrase or private key.",10,Muted); b.SetBounds(0,59,900,45); p.Controls.Add(b);
        Label la=Label("Native Pearl address / optional worker",10,Ink); la.SetBounds(0,124,850,24); p.Controls.Add(la); miningAddress.SetBounds(0,156,900,34);
        miningAddress.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        // The address box masks its text with the system password character.
        miningAddress.Text=S(settings,"MiningUser"); miningAddress.UseSystemPasswordChar=true; miningAddress.Tag="MaskAddress"; p.Controls.Add(miningAddress);
        // When no endpoint has been saved, the box is prefilled with a built-in default endpoint.
        Label lp=Label("TLS pool endpoint",10,Ink); lp.SetBounds(0,211,850,24); p.Controls.Add(lp); pool.SetBounds(0,243,900,34); pool.Anchor=miningAddress.Anchor; pool.Text=S(settings,"PoolUrl"); if(pool.Text=="")pool.Text="stratum+ssl://prl.kryptex.network:8048"; p.Controls.Add(pool);
        BuildPoolCatalog(p);
        Label pf=Label("Belterel uses a 0.1% developer mining-time fee. Customer mining uses your configured payout address. Third-party pool and miner fees remain separate.\n\nGame pause and temperature protection run locally. Connected remote management is planned separately; this build does not connect to a remote control service.",11,Ink); pf.SetBounds(0,468,900,135); pf.Anchor=miningAddress.Anchor; p.Controls.Add(pf);
        Button save=Button("Save settings",Ink,Color.White); save.SetBounds(0,639,166,42); save.Click+=delegate { SaveSettings();}; p.Controls.Add(save);
        settingsMessage=Label("Stop mining before changing settings. This beta supports one NVIDIA GPU.",9,Muted); settingsMessage.SetBounds(0,703,900,55); p.Controls.Add(settingsMessage); }
    private void SaveSettings() {
        // Settings cannot change during a live session, so a running engine never sees a different
        // address or pool than it started with.
        if(live){settingsMessage.Text="Stop the mining session before changing settings.";return;}
        // The address must be "prl1" followed by lowercase letters or digits, with an optional
        // "/worker" suffix. "prl1abc/rig-2" passes; "PRL1abc" and "prl1abc/" fail.
        if(!Regex.IsMatch(miningAddress.Text.Trim(),"^prl1[a-z0-9]+(?:/[A-Za-z0-9_.-]+)?$")){settingsMessage.Text="Enter a native Pearl address, optionally followed by /worker.";return;}
        if(!Regex.IsMatch(pool.Text.Trim(),@"^stratum\+ssl://[A-Za-z0-9.-]+:\d+$")){settingsMessage.Text="Enter a TLS endpoint: stratum+ssl://host:port";return;}
        settings["MiningUser"]=miningAddress.Text.Trim();
        // The whole settings dictionary is re-serialized, so it overwrites the file along with any
        // other keys it holds.
        settings["PoolUrl"]=pool.Text.Trim(); File.WriteAllText(SettingsFile,json.Serialize(settings)); settingsMessage.Text="Saved locally. You can now start mining."; }
    private void BuildSupport() { Panel p = NewPage("Support");
        PageText(p,"Support",0,8,700,43,22);
        PmcSettingsTile tile = new PmcSettingsTile("Email support","support@helpdesk.example");
        tile.Bounds = new Rectangle(0,90,920,140);
        tile.Anchor = AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        // Clicking the tile opens a mailto link to the support address through OpenLink.
        tile.Click += delegate { OpenLink("mailto:support@helpdesk.example"); };
        p.Controls.Add(tile); }
    private void BuildDiagnostics() { Panel p=NewPage("Diagnostics"); Label h=Label("Diagnostics",20,Ink); h.SetBounds(0,8,900,40); p.Controls.Add(h); Label n=Label("Raw KRig output is available here when you need to troubleshoot. It is not used as the dashboard.",10,Muted); n.SetBounds(0,60,900,50); p.Controls.Add(n); diagnostics.SetBounds(0,128,935,570);
    diagnostics.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
    // The log box is read-only and unwrapped in a monospace font. RefreshDashboard fills it only
    // while this page is visible.
    diagnostics.ReadOnly=true; diagnostics.WordWrap=false; diagnostics.Font=new Font("Consolas",9); diagnostics.BackColor=Ink; diagnostics.ForeColor=Color.FromArgb(226,226,234); p.Controls.Add(diagnostics); }

    private void UpdateMiningButton() { bool launching = DateTime.UtcNow<launchingUntil;
        // Precedence is stopping, then launching, then live, then idle. The button stays disabled
        // for the whole stopping state and the 30-second launch window.
        start.Text = stopping ? "Stopping…" : launching ? "Starting…" : live ? "Stop mining" : "Start mining";
        start.Enabled = !stopping && !launching;
        start.BackColor = live ? Color.FromArgb(40,67,54) : Green; start.AccessibleName=start.Text; }
    private void StartMining() {
        // Ignores repeated clicks while a session is live or a launch is still pending.
        if(live || DateTime.UtcNow<launchingUntil) return;
        // Settings are reloaded from disk first, so the check uses the saved address rather than
        // unsaved text in the box.
        LoadSettings(); if (S(settings,"MiningUser")=="") { ShowPage("Mining settings"); settingsMessage.Text="Set your Pearl payout address before starting."; return; }
        try { launchError=""; ProcessStartInfo ps = new ProcessStartInfo("powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(root,"Mining-Engine.ps1")+"\" -UiPid "+Process.GetCurrentProcess().Id);
            // The "runas" verb needs UseShellExecute and brings up the Windows elevation prompt.
            // If the user declines it, Process.Start throws, and the catch below records the
            // message.
            ps.UseShellExecute=true; ps.Verb="runas"; ps.WindowStyle=ProcessWindowStyle.Hidden;
            Process.Start(ps);
            // RefreshDashboard shows "waiting" text until the controller reports live or 30
            // seconds pass. It clears launchingUntil once live is seen.
            launchingUntil=DateTime.UtcNow.AddSeconds(30); status.Text="Starting mining…"; UpdateMiningButton();
        } catch (Exception ex) { launchError="Mining was not started: "+ex.Message; stateDetail.Text=launchError; }
    }
    /// <summary>
    /// The stop request names the current SessionId. stopping and stopAt open an 18-second
    /// confirmation window in RefreshDashboard. If the write fails, closing is cleared so the
    /// window does not wait for a stop that was never requested.
    /// </summary>
    private void RequestStop() { if (!live || state==null) return; try { Dictionary<string,object> r=new Dictionary<string,object>{{"SessionId",S(state,"SessionId")},{"Action","stop"}}; File.WriteAllText(RequestFile,json.Serialize(r)); stopping=true; stopAt=DateTime.UtcNow; status.Text="Stopping mining…"; UpdateMiningButton(); } catch (Exception e) { closing=false; stateDetail.Text="Could not request stop: "+e.Message; } }
    private void RefreshDashboard() {
        try { CheckPinExpiry(); if(File.Exists(StatusFile)) state=ReadJson(StatusFile);
            // The session counts as live only when the status has a parseable ControllerPid, is
            // neither Stopped nor Error, and that process still exists. If the status file is
            // missing, the previously read state is reused.
            live=false; int pid; if(int.TryParse(S(state,"ControllerPid"),out pid) && S(state,"Status")!="Stopped" && S(state,"Status")!="Error") live=ProcessExists(pid);
            CheckLiveProfileFeedback();
            // Paused and Cooling are shown in amber to set them apart from normal states.
            if(live) { launchingUntil=DateTime.MinValue; status.Text = stopping ? "Stopping mining…" : S(state,"Status"); stateDetail.Text=S(state,"Detail"); status.ForeColor=(S(state,"Status")=="Paused" || S(state,"Status")=="Cooling")?Amber:Ink;
                // A pending close first asks the controller to stop and completes only once it is
                // no longer live.
                if(closing && !stopping) RequestStop();
                // After 18 seconds without confirmation the stop is abandoned and the close is
                // cancelled, so the window stays open while mining may continue.
                if(stopping && (DateTime.UtcNow-stopAt).TotalSeconds>18) { status.Text="Stop not confirmed"; stateDetail.Text="Controller has not confirmed the stop. Keep this window open."; stopping=false; closing=false; }
            } else if(DateTime.UtcNow<launchingUntil) { status.Text="Starting mining…"; stateDetail.Text="Waiting for the controller. Approve the Windows administrator prompt if shown."; }
            else { stopping=false; status.Text=S(state,"Status")=="Error"?"Mining needs attention":"Mining stopped"; stateDetail.Text=S(state,"Status")=="Error"?S(state,"Detail"):"Press Start mining when you are ready.";
                if (launchError!="") { status.Text="Mining was not started"; stateDetail.Text=launchError; }
                // With the session gone, a pending close stops the timer and closes the form. The
                // return skips the remaining updates.
                if(closing) { closing=false; timer.Stop(); Close(); return; } }
            UpdateMiningButton();
            // UpdatedUtc is parsed round-trip. A live status older than 20 seconds overrides the
            // status text even though live stays true.
            DateTime upd; if(live && DateTime.TryParse(S(state,"UpdatedUtc"),null,System.Globalization.DateTimeStyles.RoundtripKind,out upd) && (DateTime.UtcNow-upd.ToUniversalTime()).TotalSeconds>20) { status.Text="Controller data is stale"; stateDetail.Text="No fresh status for over 20 seconds. Stop remains available."; }
            // Charts are redrawn only on every third refresh, via the tick counter. Diagnostics
            // are read only while their page is visible.
            UpdateCards(); RefreshDiscovery(); RefreshWalletTimer(); RefreshPoolTimer(); ReadHistory(); RefreshCostCards(); if(tick++%3==0) RenderCharts(); if(pages["Diagnostics"].Visible) ReadDiagnostics();
        } catch(IOException) { } catch(Exception e) { stateDetail.Text="Status unavailable: "+e.Message; }
    }
}
