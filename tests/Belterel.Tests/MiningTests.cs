/*
 * Drives the mining dashboard through the Dashboard harness, reading and invoking its members by
 * name. Most tests fake the controller by writing mining-status.json and appending the same JSON
 * line to telemetry.jsonl, then refresh and check labels, charts, saved files and control
 * requests. Some tests put stub executables first on PATH so that start, stop and library scans
 * run real processes. Others call the static PmcDashboard energy and plotting helpers and
 * PmcProfileCollection directly, with hand-built samples and stores.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

public class MiningTests
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// Builds a status record with fresh timestamps. ControllerPid is the test's own running
    /// process, so the controller appears alive. ActiveSeconds is fixed at 7200 and the telemetry
    /// block nests power, temperature and fan.
    /// </summary>
    static Dictionary<string, object> Status(string status, double hash, double power, double temperature, string session = "s1")
    {
        return new Dictionary<string, object> {
            { "Status", status }, { "ControllerPid", Process.GetCurrentProcess().Id }, { "SessionId", session }, { "UpdatedUtc", DateTime.UtcNow.ToString("o") }, { "HashUpdatedUtc", DateTime.UtcNow.ToString("o") },
            { "HashrateTH", hash }, { "ActiveSeconds", 7200 }, { "Accepted", 40 }, { "PowerPercent", 70 }, { "GpuName", "Test GPU" },
            { "Telemetry", new Dictionary<string, object> { { "PowerW", power }, { "TemperatureC", temperature }, { "FanPercent", 50 } } } };
    }

    /// <summary>
    /// Each call replaces the current status and appends one identical history sample before
    /// refreshing, so calling it twice leaves two telemetry lines.
    /// </summary>
    static void WriteStatus(Dashboard dashboard, Dictionary<string, object> status)
    {
        File.WriteAllText(Path.Combine(dashboard.Root, "mining-status.json"), Json.Serialize(status));
        File.AppendAllText(Path.Combine(dashboard.Root, "telemetry.jsonl"), Json.Serialize(status) + "\n");
        dashboard.Call("RefreshDashboard");
    }

    static string Text(Dashboard dashboard, string field) { return dashboard.Get<Label>(field).Text; }

    /// <summary>
    /// Polls up to 60 times, every 500 ms (about 30 s), refreshing and pumping queued UI messages
    /// with DoEvents; the condition is checked once more after the loop to give the result.
    /// </summary>
    static bool WaitFor(Dashboard dashboard, Func<bool> condition)
    {
        for (int i = 0; i < 60 && !condition(); i++) { Thread.Sleep(500); dashboard.Call("RefreshDashboard"); Application.DoEvents(); }
        return condition();
    }

    [Fact]
    public void StartRunsTheControllerAndStopReturnsToStopped()
    {
        // PATH is process-wide, so the stub bin folder stays first for any later test in the same
        // run.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Dashboard.Stubs, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        using (var dashboard = new Dashboard())
        {
            dashboard.Call("SaveProfileFile");
            // Writes a payout user and pool URL so StartMining has an address and does not open
            // the settings page.
            File.WriteAllText(Path.Combine(dashboard.Root, "customer-settings.json"), "{\"MiningUser\":\"prl1qtestaddress000000000000000000\",\"PoolUrl\":\"stratum+ssl://prl.kryptex.network:8048\"}");
            dashboard.Call("StartMining");
            Assert.True(WaitFor(dashboard, () => Text(dashboard, "status") == "Mining"));
            // Only the unit is checked, since the hashrate value comes from the stub controller.
            Assert.EndsWith("TH/s", dashboard.Get<Dictionary<string, Label>>("values")["hash"].Text);
            dashboard.Call("RequestStop");
            Assert.True(WaitFor(dashboard, () => Text(dashboard, "status") == "Mining stopped"));
            // Stopping must also be recorded in the runtime log, not only in the status label.
            Assert.Contains("Mining stopped.", File.ReadAllText(Path.Combine(dashboard.Root, "miner-runtime.log")));
        }
    }

    [Fact]
    public void StartWithoutAnAddressOpensPayoutSettings()
    {
        using (var dashboard = new Dashboard())
        {
            // Without customer-settings.json there is no payout address, so starting sends the
            // user to the settings page instead.
            dashboard.Call("StartMining");
            Assert.Equal("Mining settings", dashboard.VisiblePage);
            Assert.Equal("Set your Pearl payout address before starting.", Text(dashboard, "settingsMessage"));
        }
    }

    [Fact]
    public void OverviewShowsControllerReadingsAndStaleOrErrorStates()
    {
        using (var dashboard = new Dashboard())
        {
            WriteStatus(dashboard, Status("Mining", 1.25, 210, 61));
            var values = dashboard.Get<Dictionary<string, Label>>("values");
            // 1.25 is shown with one decimal as 1.3 TH/s, and ActiveSeconds 7200 is shown as 2.0
            // h.
            Assert.Equal("1.3 TH/s", values["hash"].Text);
            Assert.Equal("210 W", values["power"].Text);
            Assert.Equal("61 °C", values["core"].Text);
            Assert.Equal("2.0 h", values["time"].Text);
            // An UpdatedUtc five minutes old must flip the status to stale and blank the live
            // power reading to a dash.
            var stale = Status("Mining", 1, 200, 60); stale["UpdatedUtc"] = DateTime.UtcNow.AddMinutes(-5).ToString("o");
            WriteStatus(dashboard, stale);
            Assert.Equal("Controller data is stale", Text(dashboard, "status"));
            Assert.Equal("— W", values["power"].Text);
            // An Error status shows the attention message, and its Detail text appears on its own
            // line.
            var error = Status("Error", 0, 0, 0); error["Detail"] = "KRig exited";
            WriteStatus(dashboard, error);
            Assert.Equal("Mining needs attention", Text(dashboard, "status"));
            Assert.Equal("KRig exited", Text(dashboard, "stateDetail"));
        }
    }

    [Fact]
    public void HistoryChartsDrawRecordedTelemetryForTheChosenRange()
    {
        using (var dashboard = new Dashboard())
        {
            // The two-hour-old sample is written first; WriteStatus then appends a current one, so
            // history holds two points spanning two hours.
            var old = Status("Mining", 1, 200, 60); old["UpdatedUtc"] = DateTime.UtcNow.AddHours(-2).ToString("o");
            File.WriteAllText(Path.Combine(dashboard.Root, "telemetry.jsonl"), Json.Serialize(old) + "\n");
            WriteStatus(dashboard, Status("Mining", 2, 220, 62));
            dashboard.Call("RenderCharts");
            var chart = dashboard.Get<Chart>("performance");
            Assert.Equal(2, chart.Series["Hashrate"].Points.Last().YValues[0]);
            // Index 3 of the range box must widen the view by 1/24, one hour on an axis measured
            // in days, compared to two places; for example 0.0417 between the old and new minimum.
            double hour = chart.ChartAreas[0].AxisX.Minimum;
            dashboard.Get<ComboBox>("range").SelectedIndex = 3;
            Assert.Equal(1.0 / 24, hour - chart.ChartAreas[0].AxisX.Minimum, 2);
        }
    }

    [Fact]
    public void PowerModesAreSavedAndSentLiveWithTheTemperatureRule()
    {
        using (var dashboard = new Dashboard())
        {
            // A resume temperature only 4 below pause breaks the 5-degree gap rule and must block
            // saving.
            dashboard.Get<NumericUpDown>("resumeTemp").Value = dashboard.Get<NumericUpDown>("pauseTemp").Value - 4;
            dashboard.Call("SaveProfileEditor");
            Assert.Equal("Resume temperature must be at least 5 °C below pause temperature.", Text(dashboard, "profileMessage"));
            dashboard.Get<NumericUpDown>("resumeTemp").Value = dashboard.Get<NumericUpDown>("pauseTemp").Value - 10;
            dashboard.Get<NumericUpDown>("gpuLimit").Value = 55;
            // A fresh Mining status makes the dashboard also send the saved profile to the running
            // controller.
            WriteStatus(dashboard, Status("Mining", 1, 200, 60));
            dashboard.Call("SaveProfileEditor");
            var request = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(dashboard.Root, "mining-control-request.json")));
            Assert.Equal("apply-profile", request["Action"]);
            // The file store must hold the new GPU limit of 55 for the first profile, whether or
            // not the live apply succeeds.
            Assert.Equal(55, Json.Deserialize<MiningProfileStore>(File.ReadAllText(Path.Combine(dashboard.Root, "mining-profiles.json"))).Profiles[0].GpuPercent);
            // Echoing the request's RequestId back as ProfileRequestId is what the dashboard
            // treats as confirmation.
            var confirmed = Status("Mining", 1, 180, 60); confirmed["ProfileRequestId"] = request["RequestId"];
            WriteStatus(dashboard, confirmed);
            Assert.StartsWith("Power settings applied.", Text(dashboard, "profileMessage"));
            var failed = Status("Mining", 1, 180, 60);
            dashboard.Call("SaveProfileEditor");
            request = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(dashboard.Root, "mining-control-request.json")));
            // The second save wrote a new request, so its id is read again. An error returned with
            // a matching id must show the profile as saved but not applied.
            failed["ProfileRequestId"] = request["RequestId"]; failed["ProfileRequestError"] = "limit refused";
            WriteStatus(dashboard, failed);
            Assert.Equal("Saved, but not applied: limit refused", Text(dashboard, "profileMessage"));
        }
    }

    [Fact]
    public void ModesCanBeAddedRenamedAndDeletedButOneStays()
    {
        // The store starts with one profile named Mode 2, yet the added one must be named Mode 3
        // and inserted at index 1.
        var store = new MiningProfileStore(); store.Profiles.Add(new MiningProfile { Name = "Mode 2" });
        Assert.Equal(1, PmcProfileCollection.Add(store, 0));
        Assert.Equal("Mode 3", store.Profiles[1].Name);
        store.ActiveSlot = 1;
        // Removing the active slot 1 returns 0 and moves ActiveSlot to the remaining profile.
        Assert.Equal(0, PmcProfileCollection.Remove(store, 1));
        Assert.Equal(0, store.ActiveSlot);
        // The last remaining profile cannot be removed, and index 2 in a two-profile store is out
        // of range.
        Assert.Throws<InvalidOperationException>(() => PmcProfileCollection.Remove(store, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => PmcProfileCollection.Remove(new MiningProfileStore { Profiles = { new MiningProfile(), new MiningProfile() } }, 2));
    }

    [Fact]
    public void LibraryScanListsFoundLocationsAndExcludeAddsOne()
    {
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Dashboard.Stubs, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        using (var dashboard = new Dashboard())
        {
            // A custom library folder with one game folder, so the scan should find exactly one
            // location.
            string library = Path.Combine(dashboard.Root, "Games"); Directory.CreateDirectory(Path.Combine(library, "Space Game"));
            dashboard.Get<ListBox>("customFolders").Items.Add(library);
            dashboard.Call("ScanLibraries");
            var found = dashboard.Get<ListBox>("discoveredLibraries");
            // The scan runs in the background, so the test waits for the list to fill.
            Assert.True(WaitFor(dashboard, () => found.Items.Count == 1));
            found.SelectedIndex = 0;
            dashboard.Call("ShowPage", "Game priority");
            dashboard.Click(dashboard.Pages["Game priority"], "Scan");
            dashboard.Click(dashboard.Pages["Game priority"], "Exclude selected location");
            // Excluding the selected location must add the full game folder path.
            Assert.Contains(Path.Combine(library, "Space Game"), dashboard.Get<ListBox>("excludeGames").Items.Cast<string>());
            // A removed folder-name exclusion stays removed after Save, and a kept one is not copied into the exclude entries.
            dashboard.Get<MiningProfileStore>("profileStore").Profiles[0].ExcludeFolderNames = new List<string> { "Old Game", "Kept Game" };
            // Reloading the editor fills excludeGames from both folder names before one is
            // removed.
            dashboard.Call("LoadProfileEditor", 0);
            dashboard.Get<ListBox>("excludeGames").Items.Remove("Old Game");
            dashboard.Call("SaveProfileEditor");
            dashboard.Call("LoadProfileEditor", 0);
            Assert.DoesNotContain("Old Game", dashboard.Get<ListBox>("excludeGames").Items.Cast<string>());
            // After saving, only the kept folder name remains, and it must not be copied into
            // ExcludeEntries.
            Assert.Equal(new[] { "Kept Game" }, dashboard.Get<MiningProfileStore>("profileStore").Profiles[0].ExcludeFolderNames);
            Assert.DoesNotContain("Kept Game", dashboard.Get<MiningProfileStore>("profileStore").Profiles[0].ExcludeEntries);
        }
    }

    [Fact]
    public void PriceSettingsShowCostsFromRecordedTelemetry()
    {
        using (var dashboard = new Dashboard())
        {
            var start = DateTime.UtcNow.AddMinutes(-10);
            // 21 samples 30 s apart span 600 s at 300 W, ending about now: 300 W × 600 s = 180,000
            // J = 0.050 kWh.
            var samples = Enumerable.Range(0, 21).Select(i => { var s = Status("Mining", 1, 300, 60); s["UpdatedUtc"] = start.AddSeconds(30 * i).ToString("o"); return Json.Serialize(s); });
            File.WriteAllLines(Path.Combine(dashboard.Root, "telemetry.jsonl"), samples);
            dashboard.Get<ComboBox>("currencyChoice").SelectedItem = "EUR";
            dashboard.Get<NumericUpDown>("electricityRate").Value = 0.5M;
            dashboard.Call("SavePriceSettings");
            dashboard.Call("ReadHistory"); dashboard.Call("RefreshCostCards");
            var costs = dashboard.Get<Label[]>("costValues");
            Assert.Equal("0.050 kWh", costs[1].Text);
            // 0.050 kWh at a rate of 0.5 is 0.025, shown as EUR 0.03.
            Assert.Equal("EUR 0.03", costs[2].Text);
            Assert.Contains("EUR", File.ReadAllText(Path.Combine(dashboard.Root, "customer-settings.json")));
        }
    }

    [Fact]
    public void RecordedEnergySkipsGapsIdleTimeAndSessionChanges()
    {
        var t = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // Intervals: 0–30 s at 200→400 W, a 90 s gap to 120 s, a session change at 150 s, mining
        // stopping at 160 s, then idle to 170 s.
        var data = new List<PmcDashboard.Sample> {
            new PmcDashboard.Sample { Time = t, Mining = true, SessionId = "a", Power = 200 },
            new PmcDashboard.Sample { Time = t.AddSeconds(30), Mining = true, SessionId = "a", Power = 400 },
            new PmcDashboard.Sample { Time = t.AddSeconds(120), Mining = true, SessionId = "a", Power = 400 },
            new PmcDashboard.Sample { Time = t.AddSeconds(150), Mining = true, SessionId = "b", Power = 400 },
            new PmcDashboard.Sample { Time = t.AddSeconds(160), Mining = false, SessionId = "b", Power = 50 },
            new PmcDashboard.Sample { Time = t.AddSeconds(170), Mining = false, SessionId = "b", Power = 50 } };
        // Only two stretches count: 0–30 s at the 300 W average, and 150–160 s at 400 W. The 90 s
        // gap, the a→b change and idle time add nothing, giving 0.0025 + 0.00111 kWh.
        Assert.Equal(300 * 30 / 3600.0 / 1000 + 400 * 10 / 3600.0 / 1000, PmcDashboard.RecordedKwh(data, t, t.AddHours(1), null), 9);
        // A fixed power of 1000 W replaces the recorded values over the same 40 counted seconds.
        Assert.Equal(1000 * 40 / 3600.0 / 1000, PmcDashboard.RecordedKwh(data, t, t.AddHours(1), 1000), 9);
        // A window from 15 s to 100 s keeps only 15–30 s of the first stretch, since the rest
        // falls inside the gap: 300 W × 15 s.
        Assert.Equal(300 * 15 / 3600.0 / 1000, PmcDashboard.RecordedKwh(data, t.AddSeconds(15), t.AddSeconds(100), null), 9);
    }

    [Fact]
    public void SessionSeriesDropToZeroWhenIdleAndBreakAcrossGaps()
    {
        var t = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var series = new Series("x");
        // The samples are 120 s apart, then mining stops 10 s later.
        PmcDashboard.PlotSessionSeries(series, new List<PmcDashboard.Sample> {
            new PmcDashboard.Sample { Time = t, Mining = true, SessionId = "a", Hash = 2 },
            new PmcDashboard.Sample { Time = t.AddSeconds(120), Mining = true, SessionId = "a", Hash = 2 },
            new PmcDashboard.Sample { Time = t.AddSeconds(130), Mining = false, SessionId = "a", Hash = 0 } }, s => s.Hash);
        // The 120 s gap must leave an empty point so the line breaks, and the idle sample must end
        // the series at 0.
        Assert.Contains(series.Points, p => p.IsEmpty);
        Assert.Equal(0, series.Points.Last().YValues[0]);
        // Three non-empty points at 2 are expected (the assertion subtracts one), so plotting adds
        // one point at 2 beyond the two samples.
        Assert.Equal(2, series.Points.Count(p => !p.IsEmpty && p.YValues[0] == 2) - 1);
    }

    [Fact]
    public void DiagnosticsShowsTheMinerLog()
    {
        using (var dashboard = new Dashboard())
        {
            File.WriteAllText(Path.Combine(dashboard.Root, "miner-runtime.log"), "KRig started\nshare accepted\n");
            dashboard.Click("Settings");
            dashboard.Click(dashboard.Pages["Settings"], "Diagnostics");
            dashboard.Call("RefreshDashboard");
            // The log text must appear verbatim, line breaks included, on the Diagnostics page
            // after a refresh.
            Assert.Equal("KRig started\nshare accepted\n", dashboard.Get<RichTextBox>("diagnostics").Text);
        }
    }
}
