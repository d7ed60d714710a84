/*
 * Tests the dashboard's online features with injected transports in place of network calls. These
 * include payout threshold reads and saves behind the wallet password prompt, pool balance and
 * worker figures, market quotes with key handling and caching, fee rate fallback, update manifest
 * signature checks, the automatic-update switch, and bug reports. A nested fake keeps
 * payout-settings state between calls, so reads after a save see the saved threshold. Several
 * tests also call the client classes directly to check validation and caching rules without a
 * dashboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

public class OnlineTests
{
    const string Address = "prl1qpayoutaddress000000000000000001";
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// The returned dashboard already has the payout address loaded from settings; the caller
    /// disposes it.
    /// </summary>
    static Dashboard Miner()
    {
        var dashboard = new Dashboard();
        File.WriteAllText(Path.Combine(dashboard.Root, "customer-settings.json"), "{\"MiningUser\":\"" + Address + "\",\"PoolUrl\":\"stratum+ssl://prl.kryptex.network:8048\"}");
        dashboard.Call("LoadSettings");
        return dashboard;
    }

    // Kryptex's payout settings API as PmcKryptexSettingsClient's transport sees it.
    sealed class Kryptex
    {
        /// <summary>
        /// Threshold holds the fake server's current value, and Ip is the only mining IP a POST is
        /// accepted from.
        /// </summary>
        public decimal Threshold = 1; public string Ip = "203.0.113.7";
        public Dictionary<string, object> Send(string method, string path, string payload)
        {
            // Limits are returned as strings, as they come from the real endpoint.
            if (path == "pool/info") return new Dictionary<string, object> { { "minpay", "0.5" }, { "maxpay", "1000" } };
            if (method == "POST")
            {
                var request = Json.Deserialize<Dictionary<string, object>>(payload);
                // A mismatched IP raises the same message the dashboard is expected to show after
                // its error prefix.
                if ((string)request["ip_address"] != Ip) throw new InvalidOperationException("Kryptex could not verify the mining IP.");
                // The threshold is parsed with the invariant culture, where ',' is a thousands
                // separator, so a client that sent "3,5" would store 35 and fail the later check.
                Threshold = decimal.Parse((string)request["threshold"], System.Globalization.CultureInfo.InvariantCulture);
                return new Dictionary<string, object>();
            }
            // Any other GET reports the current threshold, IP and worker name.
            return new Dictionary<string, object> { { "threshold", Threshold }, { "ip_address", Ip }, { "name", "rig-1" } };
        }
    }

    [Fact]
    public void PayoutAmountLoadsTheLimitsAndSavesAThresholdAfterTheWalletPassword()
    {
        var kryptex = new Kryptex();
        // The transport is static, so it is reset to null after the dashboard is disposed.
        KryptexPayoutClient.Transport = kryptex.Send;
        using (var dashboard = Miner())
        {
            dashboard.Get<ComboBox>("walletNetwork").SelectedIndex = 1;
            dashboard.Call("RefreshPayoutSettings");
            // Loading the limits fills the label from minpay and maxpay.
            Assert.True(Dashboard.Wait(() => dashboard.Get<Label>("payoutLimits").Text.StartsWith("Minimum 0.5 PRL · maximum 1000 PRL")));
            dashboard.Get<ComboBox>("walletNetwork").SelectedIndex = 0;
            ((PmcWalletEngine)dashboard.Call("LocalWallet")).Create("correct horse battery", "");
            dashboard.Get<NumericUpDown>("payoutAmount").Text = "2.5";
            // An octet of 300 is not valid IPv4; the input is refused before any password prompt.
            dashboard.Get<TextBox>("payoutIp").Text = "300.1.1.1";
            dashboard.Call("SavePayoutThreshold");
            Assert.Equal("Enter a valid public IPv4 address.", dashboard.Get<Label>("payoutFeedback").Text);
            dashboard.Get<TextBox>("payoutIp").Text = "198.51.100.1";
            // Stands in for the user on the next password dialog by filling its first text box
            // with the wallet password and pressing Continue.
            Dashboard.Answer<PmcAccessDialog>(form => { Dashboard.All(form).OfType<TextBox>().First().Text = "correct horse battery"; Dashboard.All(form).OfType<Button>().First(b => b.Text == "Continue").PerformClick(); return true; });
            dashboard.Call("SavePayoutThreshold");
            // The IP differs from the fake's, so the server error must reach the feedback label.
            Assert.True(Dashboard.Wait(() => dashboard.Get<Label>("payoutFeedback").Text == "Could not save payout amount: Kryptex could not verify the mining IP."));
            dashboard.Get<TextBox>("payoutIp").Text = kryptex.Ip;
            Dashboard.Answer<PmcAccessDialog>(form => { Dashboard.All(form).OfType<TextBox>().First().Text = "correct horse battery"; Dashboard.All(form).OfType<Button>().First(b => b.Text == "Continue").PerformClick(); return true; });
            dashboard.Call("SavePayoutThreshold");
            // With the matching IP the save reaches the fake and stores 2.5.
            Assert.True(Dashboard.Wait(() => kryptex.Threshold == 2.5m));
            // With a decimal comma, as the amount field shows it in such a Windows language.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Under de-DE the amount field shows 2,5; the request payload must still carry an
            // invariant decimal.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                dashboard.Call("RefreshPayoutSettings");
                // Waits until the refresh has read back the stored 2.5 and re-enabled Apply.
                Assert.True(Dashboard.Wait(() => dashboard.Get<Button>("payoutApply").Enabled && dashboard.Get<NumericUpDown>("payoutAmount").Value == 2.5m));
                dashboard.Get<NumericUpDown>("payoutAmount").Value = 3.5m;
                dashboard.Get<TextBox>("payoutIp").Text = kryptex.Ip;
                Dashboard.Answer<PmcAccessDialog>(form => { Dashboard.All(form).OfType<TextBox>().First().Text = "correct horse battery"; Dashboard.All(form).OfType<Button>().First(b => b.Text == "Continue").PerformClick(); return true; });
                dashboard.Call("SavePayoutThreshold");
                // The feedback text is passed as the failure message so a rejected save explains
                // itself.
                Assert.True(Dashboard.Wait(() => kryptex.Threshold == 3.5m), dashboard.Get<Label>("payoutFeedback").Text);
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
        }
        KryptexPayoutClient.Transport = null;
    }

    static Dictionary<string, object> Pool(string path)
    {
        // Routes by path prefix: the balance, the worker list with one online worker at a 2.1e12
        // H/s 30-minute average and one offline worker, and otherwise paid totals and rewards.
        if (path.StartsWith("api/v1/miner/balance/")) return new Dictionary<string, object> { { "confirmed", 0.75 }, { "unconfirmed", 0.12 }, { "threshold", 1 }, { "reached_pct", 75 } };
        if (path.StartsWith("api/v3/miner/workers/")) return new Dictionary<string, object> { { "results", new object[] { new Dictionary<string, object> { { "status", "online" }, { "avg_hashrate_30m", 2.1e12 } }, new Dictionary<string, object> { { "status", "offline" } } } } };
        return new Dictionary<string, object> { { "paid", 3.5 }, { "reward", new Dictionary<string, object> { { "week", 1.2 }, { "month", 4.9 } } } };
    }

    [Fact]
    public void PoolRewardsShowBalancePendingPaidSpeedAndProgress()
    {
        using (var dashboard = Miner())
        {
            dashboard.Set("poolClient", new PmcPoolClient(Pool));
            dashboard.Call("RequestPoolProgress");
            var values = dashboard.Get<Label[]>("poolValues");
            // Confirmed 0.75 is shown with four decimals, and 2.1e12 H/s becomes 2.1 TH/s.
            Assert.True(Dashboard.Wait(() => values[0].Text == "0.7500 PRL"));
            Assert.Equal("0.1200 PRL", values[1].Text);
            Assert.Equal("2.1 TH/s", values[2].Text);
            Assert.Equal("3.5000 PRL", values[3].Text);
            // The note counts online workers against all listed workers, and progress uses
            // reached_pct directly.
            Assert.Equal("1 online / 2 wallet workers", dashboard.Get<Label[]>("poolNotes")[2].Text);
            Assert.Equal(75, dashboard.Get<PmcProgressBar>("payoutProgress").Percent);
        }
    }

    [Fact]
    public void MarketPriceNeedsTheUsersKeyIsCachedAndShownBesideRewards()
    {
        int calls = 0;
        // Counts calls so the cache test can show no new request. A wrong key yields error 1001,
        // and the right key must ask for a GBP conversion and gets a price of 0.5.
        Func<string, string, string> coinMarketCap = (url, key) =>
        {
            calls++;
            if (key != "good-key-0123456789abcdef") return "{\"status\":{\"error_code\":1001,\"error_message\":\"This API Key is invalid.\"}}";
            Assert.Contains("convert=GBP", url);
            return "{\"status\":{\"error_code\":0},\"data\":{\"PRL\":{\"quote\":{\"GBP\":{\"price\":0.5,\"last_updated\":\"2026-12-01T10:00:00Z\"}}}}}";
        };
        using (var dashboard = Miner())
        {
            dashboard.Set("marketClient", new PmcMarketClient(coinMarketCap, Path.Combine(dashboard.Root, "key.bin"), Path.Combine(dashboard.Root, "quote.json")));
            dashboard.Set("poolClient", new PmcPoolClient(Pool));
            dashboard.Get<TextBox>("marketKeyInput").Text = "wrong-key-0123456789abc";
            dashboard.Call("SaveMarketKey");
            Assert.True(Dashboard.Wait(() => dashboard.Get<Label>("marketSettingsStatus").Text == "CoinMarketCap: This API Key is invalid."));
            // After the refused key, the key file must not hold its text in plain form.
            Assert.DoesNotContain("wrong-key", File.ReadAllText(Path.Combine(dashboard.Root, "key.bin")));
            dashboard.Get<TextBox>("marketKeyInput").Text = "good-key-0123456789abcdef";
            dashboard.Call("SaveMarketKey");
            dashboard.Call("RequestPoolProgress");
            // 0.75 confirmed × 0.5 GBP = 0.375, shown as ≈ GBP 0.38.
            Assert.True(Dashboard.Wait(() => dashboard.Get<Label[]>("poolNotes")[0].Text == "≈ GBP 0.38"));
            int before = calls;
            Assert.Equal(0.5m, dashboard.Get<PmcMarketClient>("marketClient").Quote("GBP", 60, false).Price);
            // The second quote must be served from the cached quote file without calling the
            // service.
            Assert.Equal(before, calls);
            dashboard.Get<Dictionary<string, object>>("settings")["DisplayCurrency"] = "USD";
            // A client that always throws shares the same key and quote files, and no USD quote
            // was ever cached, so the label must say no estimate is available.
            dashboard.Set("marketClient", new PmcMarketClient((url, key) => { throw new IOException("CoinMarketCap is unavailable."); }, Path.Combine(dashboard.Root, "key.bin"), Path.Combine(dashboard.Root, "quote.json")));
            dashboard.Call("RequestMarketPrice", true);
            Assert.True(Dashboard.Wait(() => dashboard.Get<Label>("walletFiat").Text == "Cached USD estimate unavailable"));
        }
    }

    [Fact]
    public void FeeEstimatesUseLiveRatesAndFallBackWhenTheNetworkHasNone()
    {
        // The fake answers by path ending: /1 gives 0.0003, /10 gives 0.0001, and any other target
        // gives -1. The -1 answer is replaced by 0.00001.
        var fees = PmcFeeEstimator.RecommendAsync(new Uri("https://fees.test/"), uri => "{\"result\":\"" + (uri.AbsolutePath.EndsWith("/1") ? "0.0003" : uri.AbsolutePath.EndsWith("/10") ? "0.0001" : "-1") + "\"}").Result;
        Assert.Equal(new[] { 0.0003m, 0.0001m, 0.00001m }, fees.Rates);
        Assert.True(fees.Estimated);
        // When every target answers the same 0.00002, the result must not be marked as estimated.
        Assert.False(PmcFeeEstimator.RecommendAsync(new Uri("https://fees.test/"), uri => "{\"result\":\"0.00002\"}").Result.Estimated);
    }

    [Fact]
    public void UpdatesRefuseAManifestNotSignedByTheMakerAndTheSwitchIsSaved()
    {
        byte[] payload = Encoding.UTF8.GetBytes("{\"Version\":\"9.0.0\",\"Url\":\"https://belterel.com/download/Belterel-Setup-9.0.0.exe\",\"Sha256\":\"" + new string('a', 64) + "\",\"Size\":4096}");
        using (var other = new RSACryptoServiceProvider(3072))
        {
            // The signature comes from a freshly generated 3072-bit key, so verification must fail
            // with this exact message.
            string envelope = Json.Serialize(new Dictionary<string, string> { { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(other.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) } });
            Assert.Equal("Update signature is invalid.", Assert.Throws<InvalidDataException>(() => PmcUpdateTrust.Verify(envelope)).Message);
        }
        using (var dashboard = new Dashboard())
        {
            dashboard.Get<PmcToggle>("automaticUpdates").Checked = true;
            // Flipping the toggle must write AutomaticUpdates to the settings file at once; the
            // test sets it back afterwards.
            Assert.Equal(true, Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(dashboard.Root, "customer-settings.json")))["AutomaticUpdates"]);
            dashboard.Get<PmcToggle>("automaticUpdates").Checked = false;
        }
    }

    [Fact]
    public void BugReportSendsTheDescriptionAndScreenshotAndRefusesAnEmptyOne()
    {
        string sent = null;
        // The sender keeps the request body and answers ok with the report's own id, as the dialog
        // expects.
        using (var dialog = new PmcBugDialog(new byte[] { 1, 2, 3 }, body => { sent = Encoding.UTF8.GetString(body); return "{\"ok\":true,\"id\":\"" + Json.Deserialize<Dictionary<string, object>>(sent)["id"] + "\"}"; }))
        {
            dialog.Show();
            var send = Dashboard.All(dialog).OfType<Button>().First(b => b.Text == "Send report");
            send.PerformClick();
            var feedback = Dashboard.All(dialog).OfType<Label>().Last();
            // A blank description is refused, with a prompt to describe what happened.
            Assert.True(Dashboard.Wait(() => feedback.Text == "Tell us what happened."));
            Dashboard.All(dialog).OfType<TextBox>().First().Text = "The pool card did not refresh.";
            send.PerformClick();
            Assert.True(Dashboard.Wait(() => feedback.Text.StartsWith("Thank you. Report ")));
            var report = Json.Deserialize<Dictionary<string, object>>(sent);
            Assert.Equal("The pool card did not refresh.", report["whatHappened"]);
            // The screenshot bytes 1, 2, 3 must arrive Base64-encoded as AQID; the JSON array
            // deserializes as ArrayList.
            Assert.Equal("AQID", ((Dictionary<string, object>)((System.Collections.ArrayList)report["attachments"])[0])["content"]);
        }
    }

    [Fact]
    public void KryptexSettingsRefuseBadAmountsIpsAndInconsistentLimits()
    {
        var settings = new PmcPayoutSettings { Address = Address, Minimum = 0.5m, Maximum = 10 };
        // Against limits 0.5 to 10: 11 is above the maximum, an amount with nine decimal places is
        // refused, and an IPv6 address is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => PmcKryptexSettingsClient.Validate(settings, 11, "203.0.113.7"));
        Assert.Throws<ArgumentOutOfRangeException>(() => PmcKryptexSettingsClient.Validate(settings, 1.000000001m, "203.0.113.7"));
        Assert.Throws<ArgumentException>(() => PmcKryptexSettingsClient.Validate(settings, 1, "2001:db8::1"));
        var inconsistent = new PmcKryptexSettingsClient((method, path, payload) => path == "pool/info" ? new Dictionary<string, object> { { "minpay", "5" }, { "maxpay", "1" } } : new Dictionary<string, object> { { "threshold", "2" } });
        // A minimum of 5 above a maximum of 1 must be rejected as inconsistent data.
        Assert.Equal("Kryptex returned inconsistent payout limits.", Assert.Throws<InvalidDataException>(() => inconsistent.Read(Address)).Message);
        var kryptex = new Kryptex { Ip = "203.0.113.7" };
        var read = new PmcKryptexSettingsClient(kryptex.Send).Read(Address);
        // Only the last octet of the stored IP is shown, masked as ***.7.
        Assert.Equal("***.7", read.IpHint);
        var unconfirmed = new PmcKryptexSettingsClient((method, path, payload) => path == "pool/info" ? kryptex.Send(method, path, payload) : new Dictionary<string, object> { { "threshold", "1" }, { "ip_address", "203.0.113.7" } });
        // This fake's GET answer always stays at threshold 1, so saving 2 must throw.
        Assert.Throws<InvalidOperationException>(() => unconfirmed.Save(read, 2, "203.0.113.7"));
    }

    [Fact]
    public void PoolClientCachesForAMinuteAndKeepsStaleValuesOnErrors()
    {
        int calls = 0; bool fail = false;
        var client = new PmcPoolClient(path => { calls++; if (fail) throw new IOException(); return Pool(path); });
        // A non-Pearl address is rejected before any request is made.
        Assert.Equal("Set a valid Pearl payout address.", client.Fetch("bc1q").Error);
        var first = client.Fetch(Address);
        Assert.Equal(0.75, first.Confirmed);
        Assert.Equal(4.9, first.Month);
        Assert.Same(first, client.Fetch(Address));
        // The first fetch makes three requests (balance, workers, stats); the second returns the
        // same cached object with no new calls.
        Assert.Equal(3, calls);
        var other = new PmcPoolClient(path => { throw new IOException(); }).Fetch(Address);
        // When every request fails and nothing is cached, the error says the pool is unavailable
        // and the amounts stay null.
        Assert.StartsWith("Kryptex is unavailable.", other.Error);
        Assert.Null(other.Confirmed);
    }

    [Fact]
    public void BugClientChecksLimitsAndNeedsTheServersConfirmation()
    {
        var report = new PmcBugReport { WhatHappened = "It crashed on start." };
        // A three-letter description is refused, as are a malformed reply email and six
        // attachments.
        Assert.Throws<ArgumentException>(() => new PmcBugClient(body => "").Send(new PmcBugReport { WhatHappened = "bad" }));
        report.ReplyEmail = "not an email";
        Assert.Throws<ArgumentException>(() => new PmcBugClient(body => "").Send(report));
        report.ReplyEmail = "";
        for (int i = 0; i < 6; i++) report.Attachments.Add(new PmcBugAttachment { Name = "a.png", ContentType = "image/png", Data = new byte[1] });
        Assert.Throws<ArgumentException>(() => new PmcBugClient(body => "").Send(report));
        report.Attachments.Clear();
        // An ok reply carrying another report's id is not accepted as confirmation.
        Assert.Throws<IOException>(() => new PmcBugClient(body => "{\"ok\":true,\"id\":\"someone-else\"}").Send(report));
        Assert.Equal(report.Id, new PmcBugClient(body => "{\"ok\":true,\"id\":\"" + report.Id + "\"}").Send(report));
    }
}
