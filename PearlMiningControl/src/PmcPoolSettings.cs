/*
 * Reads the account's payout threshold, worker name and masked IP for a Pearl payout address,
 * together with the pool's minimum and maximum payout. It can also write a new threshold and
 * mining IP. Every call goes through a transport delegate that the constructor can replace and
 * that otherwise sends HTTPS requests. Read returns a PmcPayoutSettings, and Validate and Save
 * check amounts against it. Save posts the change and then reads the account back to confirm it.
 * PmcPoolOption is a plain named pool entry.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Drawing.Drawing2D; using System.Globalization; using System.IO; using System.Net; using System.Net.Sockets; using System.Security.Principal; using System.Reflection; using System.Diagnostics; using System.Security.AccessControl; using System.Security.Cryptography; using System.Runtime.InteropServices; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization; using System.Windows.Forms; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Net; using System.Runtime.InteropServices; using System.Security.AccessControl; using System.Security.Principal; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Web.Script.Serialization; using System.Diagnostics;

// Reads and updates payout-limit settings through Kryptex's JSON API.
public sealed class PmcKryptexSettingsClient {
    private readonly Func<string, string, string, Dictionary<string, object>> transport;
    /// <summary>
    /// A null argument selects Send. The callback receives a method, a path below the API root, and
    /// a JSON body or null.
    /// </summary>
    public PmcKryptexSettingsClient(Func<string, string, string, Dictionary<string, object>> send=null){transport=send??Send;}
    /// <summary>
    /// Requires prl1 followed by 20 to 100 lowercase letters or digits; null is checked as empty.
    /// </summary>
    private static void Address(string address){if(!Regex.IsMatch(address??"","^prl1[a-z0-9]{20,100}$"))throw new ArgumentException("Use a saved native Pearl payout address.");}
    /// <summary>
    /// Missing, null or unparseable values throw instead of defaulting to zero, so a partial
    /// response cannot pass the limit checks. The value goes through invariant text, so any numeric
    /// type parses.
    /// </summary>
    private static decimal Number(Dictionary<string, object> data,string key){decimal value;if(data==null||!data.ContainsKey(key)||!decimal.TryParse(Convert.ToString(data[key],CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out value))throw new InvalidDataException("Kryptex did not return a valid "+key+".");return value;}
    /// <summary>
    /// Missing keys give an empty string.
    /// </summary>
    private static string Text(Dictionary<string, object> data,string key){return data.ContainsKey(key)?Convert.ToString(data[key]):"";}
    /// <summary>Reads the account’s required worker name, IP mask, and advertised payout limits.</summary>
    public PmcPayoutSettings Read(string address){Address(address);var account=transport("GET","miner/settings/"+Uri.EscapeDataString(address),null);var pool=transport("GET","pool/info",null);
        // Rejects limits that do not nest. For example, minpay 0.1, maxpay 1000 and threshold 5
        // pass, while a threshold of 0.05 or a maxpay above 100,000,000 throws.
        decimal minimum=Number(pool,"minpay"),maximum=Number(pool,"maxpay"),threshold=Number(account,"threshold");if(minimum<=0||maximum<minimum||maximum>100000000||threshold<minimum||threshold>maximum)throw new InvalidDataException("Kryptex returned inconsistent payout limits.");
        string ip=Text(account,"ip_address");IPAddress parsed;if(IPAddress.TryParse(ip,out parsed)&&parsed.AddressFamily==AddressFamily.InterNetwork)ip="***."+parsed.GetAddressBytes()[3];ip=Regex.Replace(ip,"[^0-9.*:]","");if(ip.Length>40)ip=ip.Substring(0,40);
        // The worker name is cut to 64 characters.
        string worker=Text(account,"name");if(worker.Length>64)worker=worker.Substring(0,64);
        return new PmcPayoutSettings{Address=address,Threshold=threshold,Minimum=minimum,Maximum=maximum,Worker=worker,IpHint=ip};
    }
    /// <summary>
    /// The amount must lie within the loaded limits and have at most 8 decimal places: 1.123456789
    /// rounds to 1.12345679, differs, and is rejected. The IP must be four dotted groups of 1–3
    /// digits, which excludes short forms that IPAddress.TryParse accepts, and it must also parse
    /// as IPv4.
    /// </summary>
    public static void Validate(PmcPayoutSettings settings,decimal amount,string ip){if(settings==null)throw new InvalidOperationException("Load Kryptex settings first.");Address(settings.Address);if(amount<settings.Minimum||amount>settings.Maximum||decimal.Round(amount,8)!=amount)throw new ArgumentOutOfRangeException("amount","Choose an amount within Kryptex’s payout limits, with at most 8 decimal places.");IPAddress target;if(!Regex.IsMatch(ip??"","^(?:[0-9]{1,3}\\.){3}[0-9]{1,3}$")||!IPAddress.TryParse(ip,out target)||target.AddressFamily!=AddressFamily.InterNetwork)throw new ArgumentException("Enter the required mining rig’s public IPv4 address.");}
    /// <summary>
    /// The threshold is sent as a string with up to 8 decimals and no trailing zeros, so 12.50
    /// becomes "12.5".
    /// </summary>
    public void Save(PmcPayoutSettings settings,decimal amount,string ip){Validate(settings,amount,ip);var serializer=new JavaScriptSerializer();var payload=serializer.Serialize(new Dictionary<string, object>{{"threshold",amount.ToString("0.########",CultureInfo.InvariantCulture)},{"ip_address",ip}});
        // The POST is followed by a fresh GET. A failed read-back and a threshold that differs
        // from the requested amount get separate messages, because the update may already have
        // been applied.
        transport("POST","miner/settings/"+Uri.EscapeDataString(settings.Address),payload);Dictionary<string, object> confirmed;try{confirmed=transport("GET","miner/settings/"+Uri.EscapeDataString(settings.Address),null);}catch{throw new InvalidOperationException("Update sent, but verification failed. Check Kryptex before trying again.");}if(Number(confirmed,"threshold")!=amount)throw new InvalidOperationException("Kryptex has not confirmed the new threshold. Refresh before trying again.");}
    /// <summary>
    /// Redirects are not followed, the system proxy is bypassed, and connect and read each wait at
    /// most 15 seconds.
    /// </summary>
    private static Dictionary<string, object> Send(string method,string path,string payload){var request=(HttpWebRequest)WebRequest.Create("https://pool.kryptex.com/prl/api/v1/"+path);request.Method=method;request.AllowAutoRedirect=false;request.Timeout=15000;request.ReadWriteTimeout=15000;request.Proxy=null;
        if(payload!=null){request.ContentType="application/json";var bytes=Encoding.UTF8.GetBytes(payload);request.ContentLength=bytes.Length;using(var stream=request.GetRequestStream())stream.Write(bytes,0,bytes.Length);Array.Clear(bytes,0,bytes.Length);}
        // The 1 MiB limit is checked after the whole body is read. An empty body yields an empty
        // dictionary, which makes Number throw for any required key. HTTP 400 and 403 get specific
        // messages, and every other web failure gets the generic unavailable message.
        try{using(var response=request.GetResponse())using(var reader=new StreamReader(response.GetResponseStream())){string text=reader.ReadToEnd();if(text.Length>1048576)throw new InvalidDataException("Kryptex response is too large.");return string.IsNullOrWhiteSpace(text)?new Dictionary<string, object>():new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);}}
        catch(WebException error){var response=error.Response as HttpWebResponse;if(response!=null){int code=(int)response.StatusCode;response.Dispose();if(code==400)throw new InvalidOperationException("Kryptex rejected the amount or mining IP. Check both fields.");if(code==403)throw new InvalidOperationException("Kryptex could not verify the mining IP. Use the required worker’s public IP, or update on its website.");}throw new InvalidOperationException("Kryptex is unavailable. Your payout address was not changed.");}
    }
}
public sealed class PmcPoolOption {
    public string Name;
    public string Endpoint;
    public string Website;
    public string Note;
    public PmcPoolOption(string name,string endpoint,string website,string note){Name=name;Endpoint=endpoint;Website=website;Note=note;}
    /// <summary>
    /// List controls show the pool's Name.
    /// </summary>
    public override string ToString() { return Name; }
}
