/*
 * End-to-end tests that drive the wallet dashboard through its own controls and dialogs. Each test
 * creates a Dashboard and mostly runs the welcome flow to make a wallet. It then invokes members
 * by name with Call, reads fields with Get, and answers dialogs with callbacks registered through
 * Answer before the action that opens them. Funds come from the wallet script under
 * Dashboard.Stubs, run as a process. Explorer requests are routed to a local listener, and camera
 * frames come from a folder named by an environment variable. Results of Wait are asserted, so a
 * condition that never holds fails the test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

public class WalletTests
{
    /// <summary>
    /// The same password creates, opens and switches wallets in every test.
    /// </summary>
    const string Password = "correct horse battery";

    /// <summary>
    /// First throws when nothing matches, so a missing control fails the test at once.
    /// </summary>
    static T Control<T>(Control root, Func<T, bool> match = null) where T : Control { return Dashboard.All(root).OfType<T>().First(c => match == null || match(c)); }
    /// <summary>
    /// Only visible, enabled buttons count; returning false instead of throwing lets a dialog
    /// callback try again on a later call.
    /// </summary>
    static bool Press(Control root, string text) { var button = Dashboard.All(root).OfType<Button>().FirstOrDefault(b => b.Text == text && b.Visible && b.Enabled); if (button == null) return false; button.PerformClick(); return true; }

    static string Credit(string address, string amount)
    {
        // The script takes network, address and amount, and its printed output is returned
        // trimmed; the tests use it as the transaction id.
        var credit = Process.Start(new ProcessStartInfo(Path.Combine(Dashboard.Stubs, "pearl-wallet.py"), "credit mainnet " + address + " " + amount) { UseShellExecute = false, RedirectStandardOutput = true });
        credit.WaitForExit();
        return credit.StandardOutput.ReadToEnd().Trim();
    }

    // Creates the wallet through the welcome, as a first start does, and returns the recovery phrase it showed.
    static string Welcome(Dashboard dashboard, bool restore = false, string seed = "")
    {
        // step carries the flow across repeated callbacks: 0 chooses create or recover, 1 fills
        // the form, 2 confirms the phrase and 3 opens.
        string phrase = null; int step = 0;
        Dashboard.Answer<BelterelWelcome>(form =>
        {
            if (step == 0 && Press(form, restore ? "Recover a wallet" : "Create a wallet")) step = 1;
            else if (step == 1)
            {
                var boxes = Dashboard.All(form).OfType<TextBox>().ToList();
                // On recovery the first box holds the phrase; the last two boxes are always the
                // password and its repeat.
                if (restore) boxes[0].Text = seed;
                boxes[boxes.Count - 2].Text = boxes[boxes.Count - 1].Text = Password;
                Press(form, restore ? "Recover wallet" : "Create wallet"); step = 2;
            }
            else if (step == 2 && Dashboard.All(form).OfType<PmcToggle>().Any(t => t.Text.StartsWith("I have safely")))
            {
                // The phrase is read before the toggle is checked and Continue pressed.
                phrase = Control<TextBox>(form, t => t.Multiline).Text;
                Control<PmcToggle>(form).Checked = true; Press(form, "Continue"); step = 3;
            }
            else if ((step == 2 || step == 3) && Press(form, "Open Belterel")) return true;
            return false;
        });
        // The callback is registered before ShowFirstRun, so it is ready when the welcome form
        // appears; on recovery, phrase stays null.
        dashboard.Call("ShowFirstRun");
        return phrase;
    }

    static void Unlock(Dashboard dashboard, string password)
    {
        // The same box takes a PIN when the app lock is on, as the PIN test shows.
        dashboard.Get<TextBox>("walletPinInput").Text = password;
        dashboard.Call("UnlockWalletScreen");
        // Waiting until both flags clear lets the caller assert on a finished unlock.
        Dashboard.Wait(() => !dashboard.Get<bool>("unlockBusy") && !dashboard.Get<bool>("walletBusy"));
    }

    // Sends the explorer's requests to a listener on this machine.
    sealed class Explorer : IWebRequestCreate
    {
        /// <summary>
        /// Chosen once per process: binding to port 0 lets the system pick a free loopback port,
        /// which is released so the listener can take it.
        /// </summary>
        public static readonly int Port = FreePort();
        static int FreePort() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port; }
        /// <summary>
        /// Only path and query are kept, so a registered https prefix lands on plain http at that
        /// port.
        /// </summary>
        public WebRequest Create(Uri uri) { return WebRequest.CreateDefault(new Uri("http://127.0.0.1:" + Port + uri.PathAndQuery)); }
    }

    static string Address(Dashboard dashboard) { return dashboard.Get<TextBox>("receiveAddress").Text; }

    static void Opened(Dashboard dashboard)
    {
        Welcome(dashboard);
        dashboard.Click("Wallet");
        Unlock(dashboard, Password);
        Assert.True(Dashboard.Wait(() => Address(dashboard).StartsWith("prl1")));
    }

    [Fact]
    public void WelcomeCreatesAWalletShowsItsPhraseAndRecoverGivesTheSameAddress()
    {
        string phrase, address;
        using (var dashboard = new Dashboard())
        {
            phrase = Welcome(dashboard);
            // A created wallet's phrase has sixteen words.
            Assert.Equal(16, phrase.Split(' ').Length);
            var settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(dashboard.Root, "customer-settings.json")));
            Assert.Equal(true, settings["OnboardingCompleted"]);
            dashboard.Click("Wallet");
            Unlock(dashboard, Password);
            Assert.True(Dashboard.Wait(() => Address(dashboard).StartsWith("prl1")));
            address = Address(dashboard);
        }
        // A second dashboard recovers from that phrase and must reach the same receive address.
        using (var dashboard = new Dashboard())
        {
            Welcome(dashboard, true, phrase);
            dashboard.Click("Wallet");
            Unlock(dashboard, Password);
            Assert.True(Dashboard.Wait(() => Address(dashboard) == address));
        }
    }

    [Fact]
    public void RecoverRetriesOnlyTheFailedConfirmAndThenGoesOn()
    {
        int restores = 0, confirms = 0;
        // The first confirm fails and later ones succeed, so the test can tell whether a retry
        // repeats the restore or only the confirm.
        using (var welcome = new BelterelWelcome((restore, password, seed) => { restores++; return System.Threading.Tasks.Task.FromResult(""); },
            () => ++confirms == 1 ? System.Threading.Tasks.Task.FromException(new InvalidOperationException("The wallet was not saved. Try again.")) : System.Threading.Tasks.Task.FromResult(0),
            (currency, rate, mode) => { }, new[] { "Everyday mining" }, false))
        {
            welcome.Show();
            Press(welcome, "Recover a wallet");
            var boxes = Dashboard.All(welcome).OfType<TextBox>().ToList();
            boxes[0].Text = "recovery words"; boxes[1].Text = boxes[2].Text = Password;
            Press(welcome, "Recover wallet");
            Assert.True(Dashboard.All(welcome).OfType<Label>().Any(l => l.Text == "The wallet was not saved. Try again."));
            // With restores still at one after this press, the retry is shown to have run only the
            // confirm.
            Press(welcome, "Recover wallet");
            Assert.True(Press(welcome, "Open Belterel"));
            Assert.Equal(1, restores);
        }
    }

    [Fact]
    public void OpenRefusesAWrongPasswordThenShowsBalanceActivityAndReceiveQr()
    {
        using (var dashboard = new Dashboard())
        {
            Welcome(dashboard);
            dashboard.Click("Wallet");
            Unlock(dashboard, "wrong password 123");
            Assert.Equal("The wallet password is incorrect.", dashboard.Get<Label>("walletLockFeedback").Text);
            Unlock(dashboard, Password);
            Assert.True(Dashboard.Wait(() => Address(dashboard).StartsWith("prl1")));
            // Eight credits to another address must not appear in this wallet's history.
            for (int i = 0; i < 8; i++) Credit("prl1qsomeoneelse000000000000000000000001", "1");
            var txids = new[] { Credit(Address(dashboard), "12.5"), Credit(Address(dashboard), "2.5") };
            var history = dashboard.Get<DataGridView>("walletHistory");
            dashboard.Click(dashboard.Pages["Wallet"], "View activity →");
            // Only the two own credits show: 12.5 plus 2.5 gives 15, and rows come newest first,
            // so the ids are reversed, with column 3 holding the id.
            Assert.True(Dashboard.Wait(() => history.Rows.Count == 2));
            Assert.Equal("15 PRL", dashboard.Get<Label>("walletBalance").Text);
            Assert.Equal(txids.Reverse(), history.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[3].Value));
            Assert.Equal(Address(dashboard), PmcQrTools.Decode((Bitmap)dashboard.Get<PictureBox>("receiveQr").Image));
            // After locking, the balance label no longer shows the local figure, so the value read
            // below comes from the explorer.
            dashboard.Call("LockLocalWallet");
            Assert.True(Dashboard.Wait(() => dashboard.Get<Label>("walletBalance").Text == "Unlock required"));
            // A watched address: the explorer (here a local listener) gives its balance.
            var listener = new HttpListener(); int port = Explorer.Port; listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
            // The listener answers balance paths with a fixed balance and every other path with an
            // empty list, looping on a background task.
            System.Threading.Tasks.Task.Run(() => { while (true) { var context = listener.GetContext(); byte[] body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath.EndsWith("/balances") ? "{\"data\":{\"balance\":250000000}}" : "{\"data\":[]}"); context.Response.OutputStream.Write(body, 0, body.Length); context.Response.Close(); } });
            // Every request under the explorer's https prefix now goes through Explorer to the
            // local listener.
            WebRequest.RegisterPrefix("https://explorer.pearlresearch.ai/", new Explorer());
            dashboard.Get<TextBox>("receiveAddress").Text = "prl1qwatchedaddress0000000000000000001";
            dashboard.Call("ReadExplorerHistory");
            Assert.True(Dashboard.Wait(() => dashboard.Get<Label>("walletBalance").Text == "2.5 PRL"));
            listener.Close();
        }
    }

    [Fact]
    public void SendPaysTheRecipientOnTheLedgerAndRemembersItButAnUnresolvedSendBlocks()
    {
        using (var dashboard = new Dashboard())
        {
            Opened(dashboard);
            Credit(Address(dashboard), "10");
            dashboard.Call("ShowWalletView", "Send");
            dashboard.Call("ReadLocalHistory");
            // The spendable figure is checked only after ReadLocalHistory has seen the credit of
            // 10.
            Assert.True(Dashboard.Wait(() => dashboard.Get<decimal?>("confirmedSpendable") == 10));
            Assert.True(Dashboard.Wait(() => dashboard.Get<Label>("feeEstimateCaption").Text.Contains("45 minutes")));
            // The expected amount repeats the app's own steps: spendable after reserving the
            // current fee with a third argument of 1, then half of it, rounded down to eight
            // decimals.
            dashboard.Call("ChooseAmount", 0.5m);
            Assert.Equal(PmcSendPreferences.Fraction(PmcSendPreferences.Spendable(10, dashboard.Get<NumericUpDown>("sendFee").Value, 1), 0.5m), dashboard.Get<NumericUpDown>("sendAmount").Value);
            const string recipient = "prl1qrecipient00000000000000000000000001";
            dashboard.Get<TextBox>("sendRecipient").Text = recipient;
            // Setting OK accepts the confirmation, which lets ReviewWalletSend submit.
            Dashboard.Answer<SendConfirmationDialog>(form => { form.DialogResult = DialogResult.OK; return true; });
            dashboard.Call("ReviewWalletSend");
            Assert.True(Dashboard.Wait(() => dashboard.Get<Label>("sendResult").Text.StartsWith("Transaction submitted")));
            var ledger = new JavaScriptSerializer().Deserialize<Dictionary<string, List<Dictionary<string, object>>>>(File.ReadAllText(Path.Combine(dashboard.Root, "ledger.json")));
            // The last mainnet entry in ledger.json must be addressed to the recipient, proving
            // the payment reached the wallet backend.
            Assert.Equal(recipient, ledger["mainnet"].Last()["to"]);
            Assert.Contains(dashboard.Get<PmcRecipientStore>("recipients").Recent, r => r.Address == recipient);
            // A pending-send.json in the selected wallet's mainnet folder marks an earlier send as
            // unresolved; even empty JSON is enough to block another send.
            File.WriteAllText(Path.Combine(dashboard.Call("get_SelectedWalletRoot").ToString(), "mainnet", "pending-send.json"), "{}");
            dashboard.Call("UpdateSendControls");
            Assert.Equal("Earlier send unresolved. Check history before another payment.", dashboard.Get<Label>("spendableCaption").Text);
            Assert.False(dashboard.Get<Button>("reviewSend").Enabled);
        }
    }

    [Fact]
    public void ChangedPasswordReplacesTheOldOne()
    {
        using (var dashboard = new Dashboard())
        {
            Opened(dashboard);
            int step = 0;
            Dashboard.Answer<PmcAccessDialog>(form =>
            {
                // The flow asks first for the current password, then for the new one; step keeps
                // the answers in that order, and only the second returns true.
                if (form.Text == "Wallet password required" && step == 0) { Control<TextBox>(form).Text = Password; Press(form, "Continue"); step = 1; }
                else if (form.Text == "New wallet password" && step == 1) { Control<TextBox>(form).Text = "a brand new password"; Press(form, "Continue"); return true; }
                return false;
            });
            dashboard.Call("ChangeLocalWalletPassword");
            Assert.True(Dashboard.Wait(() => dashboard.Get<Label>("walletMessage").Text.StartsWith("Wallet password changed.")));
            var engine = dashboard.Get<PmcWalletEngine>("wallet");
            // Verify throws WalletRpcException for the old password; the new one must pass without
            // throwing.
            Assert.Throws<WalletRpcException>(() => PmcWalletPasswordCheck.Verify(engine, Password));
            PmcWalletPasswordCheck.Verify(engine, "a brand new password");
        }
    }

    [Fact]
    public void AppPinLocksTheWalletUnlocksItAndAForgottenPinResetsWalletAndPin()
    {
        using (var dashboard = new Dashboard())
        {
            Welcome(dashboard);
            // Every box, the PIN and its repeat alike, gets 123456.
            Dashboard.Answer<PmcAccessDialog>(form => { foreach (var box in Dashboard.All(form).OfType<TextBox>()) box.Text = "123456"; return Press(form, "Save PIN"); });
            dashboard.Call("SetAppPin");
            var pin = dashboard.Get<PmcPinService>("appPin");
            Assert.True(pin.Enabled);
            // Setting pinAccessUntil to the earliest date ends any grace period, so opening the
            // wallet shows the lock overlay.
            dashboard.Set("pinAccessUntil", DateTime.MinValue);
            dashboard.Click("Wallet");
            Assert.True(dashboard.Get<Panel>("walletLockOverlay").Visible);
            Unlock(dashboard, "123456");
            // Before a wallet session exists, the PIN alone cannot open the wallet, and the
            // password is asked for.
            Assert.Equal("Enter the wallet password again after restarting Windows.", dashboard.Get<Label>("walletLockFeedback").Text);
            // ChooseUnlock(true) switches the overlay to the password.
            dashboard.Call("ChooseUnlock", true);
            Unlock(dashboard, Password);
            Assert.Equal("Wallet", dashboard.VisiblePage);
            Assert.True(pin.HasWalletSession);
            dashboard.Call("LockLocalWallet");
            Assert.True(Dashboard.Wait(() => !dashboard.Get<PmcWalletEngine>("wallet").Running));
            dashboard.Call("LockAppNow");
            Assert.True(dashboard.Get<Panel>("walletLockOverlay").Visible);
            // With the session kept, the PIN alone now reopens the wallet and starts the engine
            // again.
            Unlock(dashboard, "123456");
            Assert.True(Dashboard.Wait(() => Address(dashboard).StartsWith("prl1") && dashboard.Get<PmcWalletEngine>("wallet").Running));
            // Forgetting the session asks for the PIN first, answered here.
            Dashboard.Answer<PmcAccessDialog>(form => { Control<TextBox>(form).Text = "123456"; return Press(form, "Continue"); });
            dashboard.Click("Settings");
            dashboard.Click(dashboard.Pages["Settings"], "App lock");
            dashboard.Click(dashboard.Pages["App lock"], "Forget wallet session");
            Assert.False(pin.HasWalletSession);
            // The folder path is taken before the reset, which deletes it along with the PIN.
            string wallets = dashboard.Call("get_SelectedWalletRoot").ToString();
            Dashboard.Answer<PmcWalletResetDialog>(form => { Control<PmcToggle>(form).Checked = true; return Press(form, "Reset"); });
            dashboard.Call("ResetForgottenWallet");
            Assert.True(Dashboard.Wait(() => !pin.Enabled));
            Assert.False(Directory.Exists(wallets));
        }
    }

    [Fact]
    public void WalletsCanBeAddedSwitchedRenamedBackedUpAndDeletedToTheArchive()
    {
        using (var dashboard = new Dashboard())
        {
            Opened(dashboard);
            // Every visible box gets the password, and hidden ones are skipped.
            Dashboard.Answer<WalletSetupDialog>(form => { foreach (var box in Dashboard.All(form).OfType<TextBox>().Where(t => t.Visible)) box.Text = Password; return Press(form, "Create"); });
            string phrase = null;
            // The new wallet's phrase is captured from the recovery dialog before confirming.
            Dashboard.Answer<WalletRecoveryDialog>(form => { phrase = Control<TextBox>(form).Text; Control<PmcToggle>(form).Checked = true; return Press(form, "Continue"); });
            dashboard.Call("CreateAdditionalWallet", false);
            var catalog = dashboard.Get<PmcWalletCatalog>("walletCatalog");
            // The wait covers the whole creation: the phrase shown, the catalog grown to two and
            // the engine's wallet present.
            Assert.True(Dashboard.Wait(() => phrase != null && catalog.Wallets.Count == 2 && dashboard.Get<PmcWalletEngine>("wallet").Exists));
            var added = catalog.Wallets[1];
            Assert.Equal(16, phrase.Split(' ').Length);
            // The added wallet becomes the one selected for mainnet.
            Assert.Equal(added.Id, catalog.Selected["mainnet"]);
            string backup = Path.Combine(dashboard.Root, "backup.db");
            dashboard.Get<PmcWalletEngine>("wallet").ExportBackupAsync(backup).Wait();
            Assert.True(File.Exists(backup));
            // Only the form titled New wallet settings is answered; any other form returns false.
            Dashboard.Answer<Form>(form => { if (form.Text != "New wallet settings") return false; Control<TextBox>(form).Text = "Savings"; return Press(form, "Save purpose"); });
            dashboard.Call("WalletOptions", added);
            // Loading the catalog again from disk shows that the rename was saved, not only
            // changed in memory.
            Assert.Equal("Savings", PmcWalletCatalog.Load(Path.Combine(PmcWalletCatalog.BaseDirectory, "catalog.json")).Wallets[1].Name);
            var first = catalog.Wallets[0];
            Dashboard.Answer<WalletOpenDialog>(form => { Control<TextBox>(form).Text = Password; return Press(form, "Open wallet"); });
            // SwitchWallet returns a task; the wait covers both its completion and the new engine
            // running.
            var switching = (System.Threading.Tasks.Task)dashboard.Call("SwitchWallet", first);
            Assert.True(Dashboard.Wait(() => switching.IsCompleted && dashboard.Get<PmcWalletEngine>("wallet") != null && dashboard.Get<PmcWalletEngine>("wallet").Running));
            Assert.Equal(first.Id, catalog.Selected["mainnet"]);
            // Any form with a Yes button is confirmed, which covers the delete confirmation.
            Dashboard.Answer<Form>(form => { var yes = Dashboard.All(form).OfType<Button>().FirstOrDefault(b => b.DialogResult == DialogResult.Yes || b.Text.Contains("Yes")); if (yes == null) return false; yes.PerformClick(); return true; });
            dashboard.Call("RemoveWalletEntry", added);
            Assert.True(Dashboard.Wait(() => catalog.Wallets.Count == 1));
            // The deleted wallet goes to WalletArchive beside the catalog folder, leaving exactly
            // one directory there.
            Assert.True(Directory.GetDirectories(Path.Combine(Path.GetDirectoryName(PmcWalletCatalog.BaseDirectory), "WalletArchive")).Length == 1);
        }
    }

    [Fact]
    public void CameraScanFillsRecipientAndAmountRefusesTheOtherNetworkAndSaysWhenThereIsNoCamera()
    {
        using (var dashboard = new Dashboard())
        {
            string camera = Path.Combine(dashboard.Root, "camera"); Directory.CreateDirectory(camera);
            // With the camera variable set, the dialog takes its frame from frame.png in that
            // folder.
            Environment.SetEnvironmentVariable("BELTEREL_CAMERA_DIR", camera);
            using (var image = PmcQrTools.Generate("pearl:prl1qcamerarecipient00000000000000000001?amount=1.5", "none.png")) image.Save(Path.Combine(camera, "frame.png"));
            Dashboard.Answer<PmcCameraQrDialog>(form => Press(form, "Start camera"));
            dashboard.Call("ScanQrCamera");
            Assert.Equal("prl1qcamerarecipient00000000000000000001", dashboard.Get<TextBox>("sendRecipient").Text);
            Assert.Equal(1.5m, dashboard.Get<NumericUpDown>("sendAmount").Value);
            // A testnet payment under mainnet is refused: a Scan QR message box is dismissed, and
            // the recipient keeps the earlier address.
            using (var image = PmcQrTools.Generate("pearl:tprl1qtestnetrecipient0000000000000000001", "none.png")) image.Save(Path.Combine(camera, "frame.png"));
            Dashboard.Answer<PmcCameraQrDialog>(form => Press(form, "Start camera"));
            Dashboard.Answer<Form>(form => form.Text == "Scan QR" && Press(form, "OK"));
            dashboard.Call("ScanQrCamera");
            Assert.Equal("prl1qcamerarecipient00000000000000000001", dashboard.Get<TextBox>("sendRecipient").Text);
            // With the variable cleared no camera is found, so a new dialog offers an upload and
            // disables Start camera.
            Environment.SetEnvironmentVariable("BELTEREL_CAMERA_DIR", null);
            using (var dialog = new PmcCameraQrDialog())
            {
                Assert.Contains(Dashboard.All(dialog).OfType<Label>(), l => l.Text == "No camera found. Upload a QR image instead.");
                Assert.False(Dashboard.All(dialog).OfType<Button>().First(b => b.Text == "Start camera").Enabled);
            }
        }
    }
}
