/*
 * Handles part of the dashboard form: saving the market key, locking wallet screens behind a PIN,
 * driving the borderless window frame, and guarding mining start, stop and form closing.
 * SaveMarketKey writes settings and then forces a fresh price request. WalletPrivacyLocked decides
 * whether to lock, and ShowWalletPrivacyLock shows the overlay. That overlay and its feedback
 * label are created by BuildWalletLockScreen, so it must run first. WndProc turns each resize into
 * at most one pending deferred repaint. Closing is cancelled while a wallet operation runs or
 * mining is live or launching.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using AForge.Video;
using AForge.Video.DirectShow;
using ZXing.Common;
using QRCoder;
using ZXing.QrCode;
using Microsoft.Win32;

public partial class PmcDashboard : Form, IBelterelWindowFrame {
    /// <summary>
    /// Win32 message sent after the window's size changes; WndProc reacts to it by queuing a frame
    /// refresh.
    /// </summary>
    private const int WM_SIZE = 0x0005;
    /// <summary>
    /// RedrawWindow flags that QueueFrameRefresh combines to invalidate, erase and repaint the
    /// client area, all children and the non-client frame at once.
    /// </summary>
    private const uint RDW_INVALIDATE = 0x0001, RDW_ERASE = 0x0004, RDW_ALLCHILDREN = 0x0080, RDW_UPDATENOW = 0x0100, RDW_FRAME = 0x0400;
    private static readonly string[] FiatCodes = new[] { "GBP","USD","EUR","UAH","PLN","CAD","AUD","CHF","JPY","INR" };
    private static readonly Color Ink = Color.FromArgb(17,29,25), Green = Color.FromArgb(0,116,74), Mint = Color.FromArgb(201,242,222), Paper = Color.FromArgb(245,248,246), Muted = Color.FromArgb(100,115,107), Line = Color.FromArgb(222,231,226), Amber = Color.FromArgb(194,133,58);
    private static readonly string[] LauncherIds = { "Steam","Epic","GOG","Xbox","EA","Ubisoft","Battle.net","Riot","Rockstar","Amazon","itch.io" };

    /// <summary>
    /// Returns before touching anything unless the PIN check passes. A blank key box leaves the
    /// stored key alone, so only the refresh interval is saved. Any failure, including the settings
    /// write, is shown in the status label instead of being thrown.
    /// </summary>
    private void SaveMarketKey() {
        if (!RequireAppPin(false)) return;
        try {
            if (!string.IsNullOrWhiteSpace(marketKeyInput.Text)) {
                marketClient.SaveKey(marketKeyInput.Text);
                marketKeyInput.Clear();
            }
            settings["PriceRefreshMinutes"] = (int)priceRefreshMinutes.Value;
            File.WriteAllText(SettingsFile, json.Serialize(settings));
            // Resets the last market tick before the forced request so the price is not treated as
            // recent.
            lastMarketTick = DateTime.MinValue;
            marketSettingsStatus.Text = "Saved.";
            RequestMarketPrice(true);
        } catch (Exception ex) {
            marketSettingsStatus.Text = ex.Message;
        }
    }
    /// <summary>
    /// Does nothing until the wallet layout exists. Explorer history is read only when no wallet
    /// process is running and the watch address is valid. It is limited to once a minute, so a read
    /// 45 seconds after the last one is skipped.
    /// </summary>
    private void OnWalletVisible() {
        if (!walletLayoutReady) return;
        RequestMarketPrice(false);
        if (wallet == null || !wallet.Running) {
            if (ValidWatchAddress(receiveAddress.Text) && (DateTime.UtcNow - lastExplorerRead).TotalSeconds > 60) {
                ReadExplorerHistory();
            }
        }
    }
    private string WalletResetMarker {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PearlMiningControl", "wallet-reset"); }
    }
    private string InitialWatchAddress {
        get {
            // Pre-fills the payout address only for a legacy wallet that has never been reset;
            // after a reset, the marker file makes this empty.
            if (!File.Exists(WalletResetMarker) && SelectedWallet != null && SelectedWallet.Legacy) return PayoutAddress;
            return "";
        }
    }
    private bool HasLocalWallet {
        get {
            // Without a wallet object, existence is judged by a wallet.db file under the selected
            // root and network folder.
            if (wallet == null) return File.Exists(Path.Combine(SelectedWalletRoot, WalletNetworkName, "wallet.db"));
            return wallet.Exists;
        }
    }
    private bool WalletPrivacyLocked {
        // Since && binds tighter than ||, this locks when a PIN is enabled or a local wallet
        // exists, and pin access has expired. With no PIN and no local wallet, it never locks.
        get { return (appPin != null && appPin.Enabled || HasLocalWallet) && DateTime.UtcNow >= pinAccessUntil; }
    }
    private void BuildWalletLockScreen() {
        // The overlay fills the page host and starts hidden; ShowWalletPrivacyLock reveals it.
        walletLockOverlay = new Panel { Dock = DockStyle.Fill, BackColor = Paper, Visible = false };
        pageHost.Controls.Add(walletLockOverlay);
        Button back = Button("‹  Back to mining", Paper, Green);
        back.SetBounds(28, 24, 220, 44);
        back.Click += (s, e) => ShowPage("Overview");
        walletLockOverlay.Controls.Add(back);
        PmcCard card = new PmcCard { Size = new Size(530, 380) };
        walletLockOverlay.Controls.Add(card);
        Label title = PageText(card, "Wallet locked", 24, 25, 482, 48, 25);
        title.TextAlign = ContentAlignment.MiddleCenter;
        Label hint = PageText(card, "Enter your PIN to view or change wallet data.\nMining stays available without the PIN.", 24, 91, 482, 60, 11);
        hint.TextAlign = ContentAlignment.MiddleCenter;
        walletPinInput.SetBounds(30, 172, 470, 44);
        card.Controls.Add(walletPinInput);
        walletLockFeedback = PageText(card, "", 30, 227, 470, 45, 10);
        walletLockFeedback.ForeColor = Color.FromArgb(170, 60, 45);
        Button unlock = Button("Unlock wallet", Ink, Color.White);
        unlock.SetBounds(30, 290, 470, 46);
        unlock.Click += (s, e) => UnlockWalletScreen();
        card.Controls.Add(unlock);
        AddPasswordUnlockChoice(card, hint, unlock);
        walletPinInput.KeyDown += (s, e) => {
            if (e.KeyCode == Keys.Return) {
                // Suppressing the key press keeps Enter from reaching the text box while still
                // triggering unlock.
                e.SuppressKeyPress = true;
                UnlockWalletScreen();
            }
        };
        Button forgot = Button("Forgot PIN? Reset wallet and PIN", Paper, Green);
        walletForgotPin = forgot;
        // Visibility reflects whether the PIN was enabled when the screen was built.
        forgot.Visible = appPin.Enabled;
        forgot.SetBounds(0, 0, 400, 40);
        forgot.Click += (s, e) => ResetForgottenWallet();
        walletLockOverlay.Controls.Add(forgot);
        // On each layout, the card is centred horizontally and placed U(30) above vertical centre,
        // but never higher than U(90). The reset button sits U(22) below the card.
        walletLockOverlay.Layout += (s, e) => {
            card.Left = (walletLockOverlay.ClientSize.Width - card.Width) / 2;
            card.Top = Math.Max(U(90), (walletLockOverlay.ClientSize.Height - card.Height) / 2 - U(30));
            forgot.Left = (walletLockOverlay.ClientSize.Width - forgot.Width) / 2;
            forgot.Top = card.Bottom + U(22);
        };
    }
    private void ShowWalletPrivacyLock() {
        // The argument is true when no PIN is enabled, and the PIN choice is shown only when one
        // is.
        ChooseUnlock(appPin == null || !appPin.Enabled);
        pinUnlockChoice.Visible = appPin != null && appPin.Enabled;
        // Hides every page so no wallet data stays visible behind the overlay.
        foreach (Panel page in pages.Values) page.Visible = false;
        walletPinInput.Clear();
        walletLockFeedback.Text = "";
        walletLockOverlay.Visible = true;
        // Layout is forced before bringing the overlay forward so the card is centred when first
        // shown.
        walletLockOverlay.PerformLayout();
        walletLockOverlay.BringToFront();
        // Focus is deferred until queued messages are handled and is skipped if the overlay was
        // hidden in the meantime.
        BeginInvoke((Action)(() => {
            if (walletLockOverlay.Visible) walletPinInput.Focus();
        }));
    }
    public void PrepareMaximize() { MaximizedBounds = Rectangle.Empty; }
    protected override void WndProc(ref Message message) {
        // When Before handles the message, default processing and After are both skipped.
        if (BelterelNativeFrame.Before(this, ref message)) {
            return;
        }
        base.WndProc(ref message);
        BelterelNativeFrame.After(this, ref message);
        if (message.Msg == WM_SIZE) {
            QueueFrameRefresh();
        }
    }
    private void QueueFrameRefresh() {
        // The flag merges a burst of size messages into one queued refresh. Nothing is queued
        // before the handle exists or after disposal.
        if (frameRefreshQueued || !IsHandleCreated || IsDisposed) return;
        frameRefreshQueued = true;
        BeginInvoke((Action)(() => {
            // The flag is cleared first so a resize during this refresh can queue another.
            frameRefreshQueued = false;
            if (IsDisposed || WindowState == FormWindowState.Minimized) return;
            PerformLayout();
            if (windowBar != null) windowBar.Arrange();
            RefreshSymmetry();
            // If the native redraw library cannot be loaded, it falls back to invalidating the
            // form and its children.
            try { RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_UPDATENOW | RDW_FRAME); } catch (DllNotFoundException) { Invalidate(true); }
        }));
    }
    private void BuildWindowChrome() {
        FormBorderStyle = FormBorderStyle.None;
        windowBar = new BelterelWindowBar(this);
        Controls.Add(windowBar);
        // Moves the bar to the last child index; it is also registered for symmetry handling and
        // re-arranged on DPI changes.
        Controls.SetChildIndex(windowBar, Controls.Count - 1);
        symmetryManaged.Add(windowBar);
        dpiLayouts.Add(() => windowBar.Arrange());
        MaximizedBounds = Rectangle.Empty;
    }
    private void ToggleMiningClick(object s, EventArgs e) {
        // Clicks are ignored while stopping or inside the launch window, so a start cannot overlap
        // a stop or another start.
        if (stopping || DateTime.UtcNow < launchingUntil) return;
        if (live) {
            RequestStop();
            return;
        }
        StartMining();
    }
    private void StopMiningClick(object s, EventArgs e) {
        RequestStop();
    }
    private void ToggleMiningSettingsClick(object s, EventArgs e) {
        ShowPage(pages["Mining settings"].Visible ? "Overview" : "Mining settings");
    }
    private void DashboardTimerTick(object s, EventArgs e) {
        RefreshDashboard();
    }
    private void DashboardShown(object s, EventArgs e) {
        RefreshDashboard();
        timer.Start();
    }
    private void DashboardClosing(object s, FormClosingEventArgs e) {
        if (walletBusy) {
            e.Cancel = true;
            walletMessage.Text = "Wait for the current wallet operation to finish before closing.";
            return;
        }
        // While mining is live, closing is cancelled and marked pending, and a stop is requested
        // unless one is already under way. During launch, it is only marked pending.
        if (live) {
            e.Cancel = true;
            closing = true;
            if (!stopping) RequestStop();
        } else if (DateTime.UtcNow < launchingUntil) {
            e.Cancel = true;
            closing = true;
        }
    }
    private void DecreasePayoutAmount(object s, EventArgs e) {
        // Steps by one and clamps at the minimum so setting Value never throws.
        payoutAmount.Value = Math.Max(payoutAmount.Minimum, payoutAmount.Value - 1);
    }
    private void IncreasePayoutAmount(object s, EventArgs e) {
        payoutAmount.Value = Math.Min(payoutAmount.Maximum, payoutAmount.Value + 1);
    }
    private void CloseWallet() {
        wallet.Stop();
    }
    private object ListRecentTransactions() {
        return LocalWallet().Call("listtransactions", new object[] { null, 50, 0 });
    }
    private void ReleaseWalletForReset() {
        wallet.Stop();
    }

    public class Sample {
        public DateTime Time;
        /// <summary>
        /// Nullable readings allow a sample to record a missing metric instead of zero.
        /// </summary>
        public double? Hash;
        public double? Power;
        public double? Core;
        public double? Memory;
        public double? Fan;
        public bool Mining;
        public string SessionId;
    }
    private sealed class DpiFont {
        public float Size;
        public FontStyle Style;
        public string Family;
    }
    private sealed class GridSpec {
        public readonly List<ColumnStyle> Columns = new List<ColumnStyle>();
        public readonly List<RowStyle> Rows = new List<RowStyle>();
    }
}
