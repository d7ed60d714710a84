using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public sealed class PmcUpdateRelease { public string Version, Url, Sha256; public long Size; }

public sealed class PmcMarketState { public decimal Price; public string QuoteCurrency, Status; public DateTime QuoteUpdatedUtc, FetchedUtc; }

// CoinMarketCap price of Pearl with the user's own API key; the key is stored protected and quotes are cached with their currency and time.
public sealed class PmcMarketClient
{
    private readonly Func<string, string, string> transport;
    private readonly string keyFile, cacheFile;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();

    public PmcMarketClient(Func<string, string, string> send, string keyPath, string cachePath)
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PearlMiningControl");
        transport = send ?? Get; keyFile = keyPath ?? Path.Combine(folder, "market-key.bin"); cacheFile = cachePath ?? Path.Combine(folder, "market-quote.json");
    }

    public void SaveKey(string key)
    {
        key = key.Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(key, "^[A-Za-z0-9-]{16,64}$")) throw new ArgumentException("Enter a valid CoinMarketCap API key.");
        Directory.CreateDirectory(Path.GetDirectoryName(keyFile));
        File.WriteAllBytes(keyFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser));
    }

    public PmcMarketState Cached()
    {
        try { var state = json.Deserialize<PmcMarketState>(File.ReadAllText(cacheFile)); state.Status = "Cached quote"; return state; }
        catch { return null; }
    }

    public PmcMarketState Quote(string currency, int refreshMinutes, bool force)
    {
        var cached = Cached();
        if (cached != null && cached.QuoteCurrency == currency && !force && (DateTime.UtcNow - cached.FetchedUtc).TotalMinutes < refreshMinutes) return cached;
        if (!File.Exists(keyFile)) return Keep(cached, "Add your CoinMarketCap API key in Settings → Prices.");
        string key = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(keyFile), null, DataProtectionScope.CurrentUser));
        var reply = json.Deserialize<Dictionary<string, object>>(transport("https://pro-api.coinmarketcap.com/v1/cryptocurrency/quotes/latest?symbol=PRL&convert=" + Uri.EscapeDataString(currency), key));
        var status = reply.ContainsKey("status") ? reply["status"] as Dictionary<string, object> : null;
        if (status != null && Convert.ToInt32(status["error_code"], CultureInfo.InvariantCulture) != 0) return Keep(cached, "CoinMarketCap: " + Convert.ToString(status["error_message"], CultureInfo.InvariantCulture));
        var coin = (Dictionary<string, object>)((Dictionary<string, object>)reply["data"])["PRL"];
        var quote = (Dictionary<string, object>)((Dictionary<string, object>)coin["quote"])[currency];
        var state = new PmcMarketState { Price = Convert.ToDecimal(quote["price"], CultureInfo.InvariantCulture), QuoteCurrency = currency, QuoteUpdatedUtc = DateTime.Parse(Convert.ToString(quote["last_updated"], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal), FetchedUtc = DateTime.UtcNow };
        Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
        File.WriteAllText(cacheFile, json.Serialize(state));
        state.Status = "Updated from CoinMarketCap";
        return state;
    }

    private static PmcMarketState Keep(PmcMarketState cached, string status)
    {
        if (cached == null) cached = new PmcMarketState();
        cached.Status = status;
        return cached;
    }

    private static string Get(string url, string key)
    {
        var request = (HttpWebRequest)WebRequest.Create(url); request.AllowAutoRedirect = false; request.Timeout = request.ReadWriteTimeout = 15000; request.Accept = "application/json";
        request.Headers["X-CMC_PRO_API_KEY"] = key;
        try { using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd(); }
        catch (WebException error)
        {
            if (error.Response == null) throw new IOException("CoinMarketCap is unavailable.");
            using (var reader = new StreamReader(error.Response.GetResponseStream())) return reader.ReadToEnd();
        }
    }
}

public sealed class PmcFeeRecommendation { public decimal[] Rates; public bool Estimated; public string Warning; }

// Network fee estimates for 1, 10 and 25 blocks, from the Pearl blockbook.
public static class PmcFeeEstimator
{
    public static Task<PmcFeeRecommendation> RecommendAsync(Uri api, Func<Uri, string> read = null)
    {
        return Task.Run(delegate
        {
            var result = new PmcFeeRecommendation { Rates = new[] { 0.0001m, 0.00005m, 0.00001m } };
            int[] blocks = { 1, 10, 25 };
            for (int i = 0; i < 3; i++)
            {
                var reply = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>((read ?? Get)(new Uri(api, "api/v1/estimatefee/" + blocks[i])));
                decimal rate;
                if (decimal.TryParse(Convert.ToString(reply["result"], CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out rate) && rate > 0m && rate <= 0.1m) result.Rates[i] = Math.Max(0.00001m, rate);
                else { result.Estimated = true; result.Warning = "The network gave no live fee estimate; default rates are shown."; }
            }
            return result;
        });
    }

    private static string Get(Uri uri)
    {
        var request = (HttpWebRequest)WebRequest.Create(uri); request.AllowAutoRedirect = false; request.Timeout = request.ReadWriteTimeout = 10000;
        using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
    }
}

public sealed class PmcKryptexPayout { public double Limit, Minimum, Maximum, Step; public string IpAddress, Token; }

// Kryptex payout limits and threshold, read and saved through PmcKryptexSettingsClient.
public static class KryptexPayoutClient
{
    public static Func<string, string, string, Dictionary<string, object>> Transport;

    private static PmcKryptexPayout Read(string address)
    {
        var settings = new PmcKryptexSettingsClient(Transport).Read(address);
        return new PmcKryptexPayout { Limit = (double)settings.Threshold, Minimum = (double)settings.Minimum, Maximum = (double)settings.Maximum, Step = 0.00000001, IpAddress = settings.IpHint, Token = settings.Worker };
    }

    public static Task<PmcKryptexPayout> LoadAsync(string address, string host) { return Task.Run(delegate { return Read(address); }); }

    public static Task<PmcKryptexPayout> RefreshAsync(string address, string poolUrl, string worker, string secret, PmcKryptexPayout current)
    {
        if (string.IsNullOrEmpty(secret)) throw new InvalidOperationException("Enter your wallet password.");
        return LoadAsync(address, new Uri(poolUrl).Host);
    }

    public static Task ApplyAsync(string address, string token, double amount, string ip, Action<string> progress)
    {
        return Task.Run(delegate
        {
            var client = new PmcKryptexSettingsClient(Transport);
            client.Save(client.Read(address), decimal.Round((decimal)amount, 8), ip);
        });
    }
}
