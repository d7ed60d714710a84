/*
 * Runs a wallet executable as a child process and sends it JSON-RPC 1.0 requests as HTTP POSTs to
 * a loopback port that the engine picks itself. An error object in a reply is turned into
 * WalletRpcException. Every public wallet operation goes through Call, which calls Start first, so
 * the child is launched on first use and reused while it stays alive. The unlocked flag is set
 * after successful create, restore and passphrase calls and is cleared by walletlock and Stop.
 * Running combines that flag with a live process. SendAsync keeps a pending-send file beside the
 * wallet data until the RPC outcome is known, and PmcWalletReset deletes a wallet folder only when
 * it lies inside a given owner folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public interface IPmcWalletRpc
{
    /// <summary>
    /// Takes one RPC method name and its positional arguments, and returns the decoded result
    /// object for the caller to cast.
    /// </summary>
    object Call(string method, params object[] args);
}

public enum WalletOwner { NotOwned, OwnedNow }

/// <summary>
/// Holds a snapshot filled by OverviewAsync from one getwalletinfo reply; both amounts have already
/// been scaled by Atoms.
/// </summary>
public sealed class PmcWalletOverview
{
    public decimal Balance, Confirmed;
    public int Inputs;
    public string receiveAddress;
    public List<object> addressRows;
    public object[] outputUnits, refunds;
    /// <summary>
    /// Lets an overview stand wherever a decimal is expected and yields Balance; converting a null
    /// overview throws NullReferenceException.
    /// </summary>
    public static implicit operator decimal(PmcWalletOverview overview) { return overview.Balance; }
}

// Starts the Pearl wallet program beside the app and speaks JSON-RPC to it on loopback.
public sealed class PmcWalletEngine : IPmcWalletRpc, IDisposable
{
    /// <summary>
    /// root is the folder holding the wallet executable, and directory is passed as --datadir;
    /// wallet.db and the pending-send file are looked up under directory\Network.
    /// </summary>
    private readonly string root, directory;
    /// <summary>
    /// The limit is raised to 16 MiB of JSON text because the serializer's default limit is far
    /// smaller, and getwalletinfo returns whole address and output lists.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
    /// <summary>
    /// process is null until the first Start and again after Stop; port is re-chosen on every
    /// launch.
    /// </summary>
    private Process process;
    private int port;
    private bool unlocked;
    public PmcWalletOverview Overview;
    public string Network { get; private set; }

    public PmcWalletEngine(string root, string directory, string network) { this.root = root; this.directory = directory; Network = network; }

    public bool Exists { get { return File.Exists(Path.Combine(directory, Network, "wallet.db")); } }
    /// <summary>
    /// A process that was started but never unlocked, or was locked again, reports false here even
    /// though it is still alive.
    /// </summary>
    public bool Running { get { return unlocked && process != null && !process.HasExited; } }
    public bool HasPendingSend { get { return File.Exists(PendingFile); } }
    private string PendingFile { get { return Path.Combine(directory, Network, "pending-send.json"); } }

    private void Start()
    {
        if (process != null && !process.HasExited) return;
        // Binding to port 0 lets the OS pick a free loopback port. The port is read back and the
        // listener is released so the child can bind that number through --rpcport.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        var info = new ProcessStartInfo(Path.Combine(root, "pearl-wallet.exe"), "--datadir \"" + directory + "\" --network " + Network + " --rpcport " + port) { UseShellExecute = false, CreateNoWindow = true };
        process = Process.Start(info);
        // Makes up to 100 connect attempts with a 100 ms sleep after each failure, roughly ten
        // seconds in all, and returns on the first accepted TCP connect.
        for (int attempt = 0; attempt < 100; attempt++)
        {
            // A child that exits during startup ends the wait at once instead of using up all
            // attempts.
            if (process.HasExited) throw new InvalidOperationException("The Pearl wallet program stopped while starting.");
            try { using (var client = new TcpClient()) { client.Connect(IPAddress.Loopback, port); return; } }
            catch (SocketException) { Thread.Sleep(100); }
        }
        // Kills and forgets the child, so the next Call launches a fresh one on a new port.
        Stop();
        throw new TimeoutException("The Pearl wallet program did not start.");
    }

    public object Call(string method, params object[] args)
    {
        // Start must run before the URL is built, because a relaunch changes port.
        Start();
        var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/");
        // Proxy is set to null so the loopback request never goes through a system proxy. Both the
        // response timeout and the stream read/write timeout are 120 s.
        request.Method = "POST"; request.ContentType = "application/json"; request.Proxy = null; request.Timeout = request.ReadWriteTimeout = 120000;
        // The id is always 1, and a null args becomes an empty array so params is always a JSON
        // array; Call("walletpassphrase", pw, 0) sends
        // {"jsonrpc":"1.0","id":1,"method":"walletpassphrase","params":[pw,0]}.
        byte[] body = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "jsonrpc", "1.0" }, { "id", 1 }, { "method", method }, { "params", args ?? new object[0] } }));
        using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
        // The encoded body can hold a password or seed, so its bytes are zeroed as soon as they
        // have been written to the request stream.
        Array.Clear(body, 0, body.Length);
        string text;
        try { using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) text = reader.ReadToEnd(); }
        catch (WebException error)
        {
            if (error.Response == null) throw new InvalidOperationException("The Pearl wallet program is not answering.");
            using (var reader = new StreamReader(error.Response.GetResponseStream())) text = reader.ReadToEnd();
        }
        var reply = (Dictionary<string, object>)json.DeserializeObject(text);
        // The `as` cast turns a JSON null error, as found in successful replies, into null, so
        // only a real error object throws.
        var fault = reply.ContainsKey("error") ? reply["error"] as Dictionary<string, object> : null;
        if (fault != null) throw new WalletRpcException(Convert.ToInt32(fault["code"], CultureInfo.InvariantCulture), Convert.ToString(fault["message"], CultureInfo.InvariantCulture));
        // The flag is cleared only after walletlock succeeds, because an error reply has already
        // thrown above.
        if (method == "walletlock") unlocked = false;
        // The result may be absent or null; each caller casts it to the shape it expects.
        return reply.ContainsKey("result") ? reply["result"] : null;
    }

    public void Stop()
    {
        unlocked = false;
        // process is detached before killing, so a later Start sees no process and launches a new
        // one.
        var running = process; process = null;
        if (running == null) return;
        // Kill on a process that has just exited throws InvalidOperationException, which is
        // ignored; the wait for exit is capped at 5 s.
        try { if (!running.HasExited) { running.Kill(); running.WaitForExit(5000); } } catch (InvalidOperationException) { }
        running.Dispose();
    }

    public void Dispose() { Stop(); }

    public string Create(string password, string entry)
    {
        // The mnemonic is read from the reply object; if the reply is not an object, `created` is
        // null and the indexer throws.
        var created = Call("createwallet", password) as Dictionary<string, object>;
        unlocked = true;
        return Convert.ToString(created["mnemonic"], CultureInfo.InvariantCulture);
    }

    public string Import(string password, string seed)
    {
        // Whitespace around the pasted seed is trimmed before it is sent.
        Call("restorewallet", password, seed.Trim());
        unlocked = true;
        return "";
    }

    public Task<string> CreateAsync(string password) { return Task.Run(delegate { return Create(password, ""); }); }
    public Task RestoreAsync(string password, string seed) { return Task.Run(delegate { Import(password, seed); }); }

    public Task OpenAsync(string password) { return Task.Run(delegate { UnlockPassword(password); }); }

    public Task VerifyPasswordAsync(string password)
    {
        // A null password only checks that the wallet answers getwalletinfo; otherwise
        // PmcWalletPasswordCheck.Verify is used.
        return Task.Run(delegate { if (password == null) Call("getwalletinfo"); else PmcWalletPasswordCheck.Verify(this, password); });
    }

    /// <summary>
    /// unlocked is set only when the RPC returned without an error reply.
    /// </summary>
    public void UnlockPassword(string password) { Call("walletpassphrase", password, 0); unlocked = true; }

    public Task<PmcWalletOverview> OverviewAsync()
    {
        return Task.Run(delegate
        {
            // Each key read below must be present, or KeyNotFoundException is thrown. JSON arrays
            // arrive as object[], which the casts rely on.
            var info = (Dictionary<string, object>)Call("getwalletinfo");
            return Overview = new PmcWalletOverview
            {
                Balance = Atoms(info["balance"]), Confirmed = Atoms(info["confirmed_balance"]), Inputs = Convert.ToInt32(info["inputs"], CultureInfo.InvariantCulture),
                receiveAddress = Convert.ToString(info["receive_address"], CultureInfo.InvariantCulture),
                addressRows = new List<object>((object[])info["address_rows"]), outputUnits = (object[])info["output_units"], refunds = (object[])info["refunds"]
            };
        });
    }

    /// <summary>
    /// Divides by 100,000,000, so a raw 250000000 becomes 2.5. A number or a numeric string is
    /// accepted and parsed with the invariant culture.
    /// </summary>
    private static decimal Atoms(object value) { return Convert.ToDecimal(value, CultureInfo.InvariantCulture) / 100000000m; }

    /// <summary>
    /// walletlock is sent only to a live child, because Call would otherwise start a new process
    /// just to lock it; Stop then ends the process either way.
    /// </summary>
    public Task LockAsync() { return Task.Run(delegate { if (process != null && !process.HasExited) Call("walletlock"); Stop(); }); }

    public Task<string> NewAddressAsync() { return Task.Run(delegate { return Convert.ToString(Call("getnewaddress"), CultureInfo.InvariantCulture); }); }

    public bool Owns(string address)
    {
        var info = Call("getaddressinfo", address) as Dictionary<string, object>;
        // Only a JSON true counts as owned. A missing ismine key throws, and a non-object reply
        // gives false.
        return info != null && Equals(info["ismine"], true);
    }

    public Task<WalletOwner> OwnsAddressAsync(string address) { return Task.Run(delegate { return Owns(address) ? WalletOwner.OwnedNow : WalletOwner.NotOwned; }); }

    // A send is recorded before it is submitted, so a send whose result never came back stays visible.
    public Task<string> SendAsync(string to, decimal amount, decimal fee)
    {
        return Task.Run(delegate
        {
            // A leftover record means an earlier outcome is unknown, so a new send is refused
            // until the user clears it.
            if (HasPendingSend) throw new InvalidOperationException("An earlier send is unresolved. Check its history first.");
            // The record holds the recipient, amount and UTC time but not the fee.
            File.WriteAllText(PendingFile, json.Serialize(new Dictionary<string, object> { { "to", to }, { "amount", amount }, { "utc", DateTime.UtcNow.ToString("o") } }));
            string txid;
            // A WalletRpcException means the wallet returned an error reply, so the record is
            // removed. Any other exception, such as a timeout or a dead child, leaves the file so
            // HasPendingSend stays true.
            try { txid = Convert.ToString(Call("sendtoaddress", to, amount, fee), CultureInfo.InvariantCulture); }
            catch (WalletRpcException) { File.Delete(PendingFile); throw; }
            File.Delete(PendingFile);
            return txid;
        });
    }

    /// <summary>
    /// Does nothing when there is no record.
    /// </summary>
    public void ClearPendingAfterUserCheck() { if (HasPendingSend) File.Delete(PendingFile); }

    /// <summary>
    /// The path is resolved against this process's current directory before it is handed to the
    /// wallet.
    /// </summary>
    public Task ExportBackupAsync(string path) { return Task.Run(delegate { Call("backupwallet", Path.GetFullPath(path)); }); }

    public Task<Dictionary<string, object>> OpenForBackupAsync()
    {
        return Task.Run(delegate
        {
            // Checks for wallet.db on disk before any RPC, so a missing wallet does not launch the
            // child.
            if (!Exists) throw new InvalidOperationException("This wallet has no local wallet file.");
            return (Dictionary<string, object>)Call("getwalletinfo");
        });
    }

    public string PayoutAddressForWallet(string id)
    {
        var entry = new PmcWalletEntry { Id = id, Legacy = id == "legacy" };
        // The id's catalog folder and this engine's data folder are compared case-insensitively
        // after normalising; null is returned without any RPC when the wallet is not running or
        // the id maps to another folder.
        if (!Running || !string.Equals(Path.GetFullPath(PmcWalletCatalog.EntryDirectory(entry, Network)), Path.GetFullPath(directory), StringComparison.OrdinalIgnoreCase)) return null;
        return Convert.ToString(((Dictionary<string, object>)Call("getwalletinfo"))["receive_address"], CultureInfo.InvariantCulture);
    }

    public void Connect(string walletFile)
    {
        // Only checks that the file exists and starts the child; it does not unlock the wallet.
        if (!File.Exists(walletFile)) throw new FileNotFoundException("The wallet file is missing.", walletFile);
        Start();
    }
}

public static class PmcWalletReset
{
    public static void DeleteOwnedDirectory(string owner, string path)
    {
        // Both paths are normalised and trailing separators are trimmed, so that C:\w and C:\w\
        // compare equal.
        string top = Path.GetFullPath(owner).TrimEnd(Path.DirectorySeparatorChar), target = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        // The target must equal the owner or start with the owner plus a separator: with owner
        // C:\w, C:\w\main passes but C:\wx is refused.
        if (!string.Equals(top, target, StringComparison.OrdinalIgnoreCase) && !target.StartsWith(top + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid wallet folder.");
        // A folder that is already gone counts as reset.
        if (!Directory.Exists(target)) return;
        // A junction or symlink is refused, so the recursive delete never follows a link out of
        // the owner folder.
        if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked wallet folders cannot be reset.");
        Directory.Delete(target, true);
    }
}
