/*
 * Fetches a signed update manifest, checks its RSA signature and fields, then downloads the
 * installer and checks its size and SHA-256 hash. Read returns a verified release. Download takes
 * that release and runs VerifyFile on what it wrote. CleanDownloads deletes installers kept for
 * versions no newer than the running assembly. Each failed check throws rather than returning
 * partial data.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Net;
using System.Text.RegularExpressions;
using System.Collections.Generic;

public static class PmcUpdateTrust {
    public const string PublicKey = "<RSAKeyValue><Modulus>xooHy3Tdsp32df3G5V0RV3L1IkgZKPTaQ4lZDtQoq99ZN4XRhqt//rY/+gCBQERd7IZqsbfxlwgDCFUDR5zf+Ic+jV95/dyjYsnYMRDjgaxxwUZiWjYyyY2SVMMmPTjXhlt99v7I9KA/J2jLymZsn3ZcjC++D4jHwkdUOUWI3dFL507x9SgXV0PGzoFTbh2heSUF8ZcB2CF/VyTfKkmcz1nQgs86zvfWQ3N000f+LYM5Bw+9JVC8qDI847iLs+1Ws/bF/KT9okRlPU9TNKWrfozDkYBSBGtBIEhWy8Zo8poP5i4Y+YWhmxmO4Yf8fv9L7NCpiEiyB5fzAYaUwV3EtioTxo1/7RTHH5vKcGPLkjidjFtYZ5MDF8m68oaqG+KJJf4tACmUfraHSU3xtLyjkeHEJh2lrOVk702dZvSKOExUbl6blZKZIBuEXqsetsdYMypdyWRFppMZNjR3fUB1NhpPGMmpQd6DLM5g1Neu0n8f0PssS6P8sIx/zfqpgqsZ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>
    /// The envelope must be a JSON object with base64 "payload" and "signature" strings. A missing
    /// key or bad base64 throws before any signature check.
    /// </summary>
    public static PmcUpdateRelease Verify(string envelope) {
        var serializer = new JavaScriptSerializer();
        var parsed = serializer.Deserialize<Dictionary<string, string>>(envelope);
        var payloadBytes = Convert.FromBase64String(parsed["payload"]);
        var signature = Convert.FromBase64String(parsed["signature"]);
        if (payloadBytes.Length > 16 * 1024) throw new InvalidDataException("Update manifest is too large.");
        using (var rsa = new RSACryptoServiceProvider()) {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(PublicKey);
            // The signature covers the raw payload bytes, so the JSON is parsed only after it
            // matches the fixed public key.
            if (!rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), signature))
                throw new InvalidDataException("Update signature is invalid.");
        }
        var payloadJson = Encoding.UTF8.GetString(payloadBytes);
        var release = serializer.Deserialize<PmcUpdateRelease>(payloadJson);
        Version version; Uri uri;
        // The URL must be https on port 443 to one fixed host, with no user info, query or
        // fragment. Its path must be /download/ plus a fixed name prefix, a version of digits and
        // dots, and .exe. The hash needs 64 hex digits, and the size must be 1024 to 500,000,000
        // bytes.
        if (release == null || !Version.TryParse(release.Version, out version) ||
            !Uri.TryCreate(release.Url, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
            uri.Host != "belterel.com" || uri.Port != 443 || uri.UserInfo != "" || uri.Fragment != "" ||
            !Regex.IsMatch(uri.AbsolutePath, @"^/download/Belterel-Setup-[0-9.]+[.]exe$") ||
            uri.Query != "" || !Regex.IsMatch(release.Sha256 ?? "", "^[a-fA-F0-9]{64}$") ||
            release.Size < 1024 || release.Size > 500000000L)
            throw new InvalidDataException("Invalid update details.");
        return release;
    }

    public static void VerifyFile(string path, PmcUpdateRelease release) {
        var info = new FileInfo(path);
        if (info.Length != release.Size) throw new InvalidDataException("Update size does not match.");
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(path)) {
            // BitConverter returns dashed hex pairs, so "AB-0F" becomes "AB0F" and is then
            // compared with the manifest hash ignoring case.
            var actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            if (!string.Equals(actual, release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Update integrity check failed.");
        }
    }

    private static HttpWebRequest Request(string uri) {
        var request = (HttpWebRequest)WebRequest.Create(uri);
        // With redirects off, a 3xx reply arrives as a non-OK response, which both callers reject.
        request.AllowAutoRedirect = false;
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
        request.UserAgent = "Belterel-Updater";
        return request;
    }

    public static PmcUpdateRelease Read() {
        using (var response = (HttpWebResponse)Request("https://belterel.com/updates/latest.json").GetResponse()) {
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 64 * 1024)
                throw new IOException("Update service is unavailable.");
            using (var reader = new StreamReader(response.GetResponseStream())) {
                // ContentLength may be -1, so the 65537-char buffer caps the read. Filling it
                // completely means more than 65536 chars, and the manifest is refused.
                var buf=new char[65537]; int n=reader.ReadBlock(buf,0,buf.Length); if(n>65536) throw new InvalidDataException("Update manifest is too large."); var signed=new string(buf,0,n);
                return Verify(signed);
            }
        }
    }
    public static void CleanDownloads() {
        var root = Path.Combine(Path.GetTempPath(), "Belterel-Verified-Update");
        if (!Directory.Exists(root)) return;
        Version current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        foreach (var dir in Directory.GetDirectories(root)) {
            Version parsed;
            // Skips folders that are not named as a version, are named newer than the running
            // assembly, or are reparse points.
            if (!Version.TryParse(Path.GetFileName(dir), out parsed) || parsed > current || (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) continue;
            // Errors on one folder are ignored so the loop goes on, and the folder itself is
            // removed only once it is empty.
            try {
                var file = Path.Combine(dir, "Belterel-Setup.exe");
                if (File.Exists(file)) File.Delete(file);
                if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
            } catch {}
        }
    }
    public static string Download(PmcUpdateRelease release) {
        var folder = Path.Combine(Path.GetTempPath(), "Belterel-Verified-Update", release.Version);
        Directory.CreateDirectory(folder);
        var destination = Path.Combine(folder, "Belterel-Setup.exe");
        using (var response = (HttpWebResponse)Request(release.Url).GetResponse())
        {
            if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Update download failed.");
            using (var source = response.GetResponseStream())
            using (var target = File.Create(destination)) {
                byte[] bytes = new byte[1024 * 1024]; long total = 0; int read;
                // The copy stops once the body passes the manifest size, and a shorter body fails
                // the size check in VerifyFile.
                while ((read = source.Read(bytes, 0, bytes.Length)) > 0) { total += read; if (total > release.Size) throw new InvalidDataException("Update exceeds expected size."); target.Write(bytes, 0, read); }
            }
        }
        VerifyFile(destination, release);
        return destination;
    }
}
