using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed class WalletEntry
{
    public string Type, Amount, AssetName, Fee, FeeMethod, Status, DateText, Block, Txid, SortKey;
    public decimal AssetAmount;
    public bool HasCovertPreview;
}

public partial class PmcDashboard
{
    private readonly List<WalletEntry> walletEntries = new List<WalletEntry>();
    private Button copyAddressButton, payoutRefresh;
    private PmcKryptexPayout payoutAccount;

    string BlockbookRoot { get { return WalletNetworkName == "mainnet" ? "https://blockbook.pearlresearch.ai/" : "https://blockbook.testnet.pearlresearch.ai/"; } }
    string NetworkDisplayName { get { return WalletNetworkName == "mainnet" ? "Pearl Mainnet" : "Pearl Testnet 2"; } }
    bool WalletOpen { get { return wallet != null && wallet.Running; } }
    bool ShieldBalances { get { return WalletPrivacyLocked; } }
    decimal MarketPrice { get { return WalletNetworkName == "mainnet" ? SelectedPearlPrice ?? 0 : 0; } }
    string PriceCaption { get { return "Pearl price"; } }
    string PriceCaptionJoin { get { return "in"; } }
    string MarketPriceText { get { return MarketPrice.ToString("0.########", CultureInfo.InvariantCulture); } }

    static string Shade(string text) { return "Open to reveal"; }
    static string VisibleAddress(string address) { return (address ?? "").Trim(); }
    static string Loading(string text) { return text + "…"; }
    static string Prl(decimal amount) { return amount.ToString("0.########", CultureInfo.InvariantCulture) + " PRL"; }

    void ShowWalletState(bool online)
    {
        PmcWalletOverview overview = online ? wallet.Overview : null;
        walletSynced = online;
        confirmedSpendable = overview == null ? (decimal?)null : overview.Confirmed;
        // Never below 1, even when offline or when the overview reports no inputs.
        confirmedInputs = overview == null ? 1 : Math.Max(1, overview.Inputs);
        walletSync.Text = online ? "Local wallet open" : "Local wallet closed";
        if (overview != null) SetWalletDisplayBalance(overview.Balance);
        lastWalletRead = DateTime.UtcNow;
        UpdateSendControls();
    }

    void SetHomeBalanceVisibility()
    {
        // This text must stay identical to what Shade returns, or the fiat value and address stay
        // visible while the balance is hidden.
        bool hidden = walletBalance.Text == "Open to reveal";
        walletFiat.Visible = !hidden; walletHomeAddress.Visible = !hidden;
    }

    void SetWalletBusy(bool busy)
    {
        walletBusy = busy; walletNetwork.Enabled = !busy;
        foreach (Button button in walletButtons) button.Enabled = !busy;
        UpdateSendControls();
    }

    void SetWalletLocked(bool locked) { walletActions.Enabled = !locked; }

    void SetAppUnlocked(bool unlocked)
    {
        // MaxValue keeps the PIN session open with no expiry; MinValue expires it at once.
        pinAccessUntil = unlocked ? DateTime.MaxValue : DateTime.MinValue;
        UpdatePinStatus();
        if (unlocked) ShowPage("Wallet");
        if (WalletOpen) WalletWork(() => LoadLocalWalletView(false));
    }

    void SyncOrThrow()
    {
        if (!LocalWallet().Exists) throw new InvalidOperationException("The wallet was not saved. Try again.");
        // The result is discarded. The call only has to succeed, and an RPC failure propagates to
        // the caller.
        LocalWallet().Call("getwalletinfo");
    }

    string FriendlyWalletError(Exception error)
    {
        var rpc = error as WalletRpcException;
        // Only RPC code -14 gets the password message; every other error shows its own text.
        if (rpc != null && rpc.Code == -14) return "The wallet password is incorrect.";
        return error.Message;
    }

    void ChangeLocalWalletPassword()
    {
        if (!RequireAppPin(false) || walletBusy) return;
        string current = RequireWalletPassword("Enter the current wallet password.");
        if (current == null) return;
        string replacement = null;
        using (var prompt = new PmcAccessDialog("New wallet password", "Choose a new wallet password of at least 12 characters.", false, delegate(string value) { if (value.Length < 12) throw new ArgumentException("Use at least 12 characters."); replacement = value; return true; }))
            if (prompt.ShowDialog(this) != DialogResult.OK) return;
        RunWalletOperation(() => ChangeWalletPasswordAsync(current, replacement));
    }

    async Task<object> ExplorerJson(string path)
    {
        // NetworkQuery is expected to start with its own separator. That character is dropped and
        // replaced with "&" when the path already has a query, or "?" otherwise, so "txs?page=2"
        // becomes "txs?page=2&" plus the network part.
        string url = ExplorerRoot + "api/" + path + (path.Contains("?") ? "&" : "?") + NetworkQuery.Substring(1);
        var reply = await Task.Run(delegate { var request = (HttpWebRequest)WebRequest.Create(url); request.AllowAutoRedirect = false; request.Timeout = request.ReadWriteTimeout = 15000; using (var response = request.GetResponse()) return PmcWalletNet.ReadDictionary(response); });
        lastExplorerRead = DateTime.UtcNow;
        return reply.ContainsKey("data") ? reply["data"] : null;
    }

    // Mono on Linux no longer opens addresses through the shell; the desktop's xdg-open does.
    static void OpenLink(string address)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address) { UseShellExecute = true });
        else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + address + "\"") { UseShellExecute = false });
    }

    static string BalanceText(object balance)
    {
        var data = balance as Dictionary<string, object>;
        if (data == null || !data.ContainsKey("balance")) return "Explorer balance unavailable.";
        return Prl(Atoms(data["balance"]));
    }

    static string EntryAge(object value)
    {
        DateTime time; double seconds;
        string text = Convert.ToString(value, CultureInfo.InvariantCulture);
        // A numeric value is read as Unix seconds. Anything else must parse as a date, assumed
        // UTC, or the age is empty.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        else if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time)) return "";
        TimeSpan age = DateTime.UtcNow - time;
        // A future timestamp gives a negative age and shows "Just now". Hours are truncated, so 90
        // minutes ago shows "1 h ago".
        return age.TotalMinutes < 1 ? "Just now" : age.TotalHours < 1 ? (int)age.TotalMinutes + " min ago" : age.TotalDays < 1 ? (int)age.TotalHours + " h ago" : time.ToLocalTime().ToString("dd MMM yyyy");
    }

    static string WalletEntryStatus(string blockHeight)
    {
        long height;
        // Zero, negative or unreadable heights all count as pending.
        return long.TryParse(blockHeight, out height) && height > 0 ? "Confirmed · block " + height : "Pending";
    }

    void LoadWalletInbox()
    {
        // Newest block comes first. A Block that does not parse counts as 0, so pending entries
        // fall below confirmed ones. Entries in the same block are ordered by SortKey, descending
        // and ordinal.
        walletEntries.Sort((a, b) => { long x, y; long.TryParse(a.Block, out x); long.TryParse(b.Block, out y); return x != y ? y.CompareTo(x) : string.CompareOrdinal(b.SortKey, a.SortKey); });
        walletHistory.Rows.Clear();
        foreach (WalletEntry entry in walletEntries) walletHistory.Rows.Add(entry.DateText, entry.Amount, entry.Status, entry.Txid, "View");
        // The rows were rebuilt, so paging restarts at the first page.
        activityPage = 0;
    }

    void FillExplorerControls() { activityExplorer.Enabled = ValidWatchAddress(receiveAddress.Text); }
}
