/*
 * Manages the dashboard's wallet lifecycle and builds bug reports. The dashboard methods run
 * blocking wallet-engine and market calls through Task.Run, then update form controls after each
 * await on the UI context. They share the form's wallet engine, walletCatalog, appPin and busy
 * flags. Removing or resetting a wallet disposes the open engine before its files are touched,
 * then clears balance, history and send state. A bug report is checked against size and format
 * limits, serialized to JSON, sent through a replaceable transport and accepted only when the
 * reply echoes its id. Screenshots for a report have their text controls painted over and are
 * scaled down to PNG.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using AForge.Video;
using AForge.Video.DirectShow;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Mail;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using QRCoder;

public partial class PmcDashboard : Form, IBelterelWindowFrame
{
    /// <summary>
    /// If the entry is the one currently open, its engine is just locked. Otherwise a temporary
    /// engine connects to that entry's wallet.db, for example directory/testnet2/wallet.db, and is
    /// disposed in the finally block even if Connect throws.
    /// </summary>
    private async Task ReconnectAfterBlockSyncAsync(PmcWalletEntry entry)
    {
        bool unlockedLocalWallet = SelectedWallet != null && SelectedWallet.Id == entry.Id;
        if (unlockedLocalWallet) { await Task.Run(delegate { wallet.Call("walletlock"); }); return; }
        string directory = PmcWalletCatalog.EntryDirectory(entry, WalletNetworkName);
        string network = WalletNetworkName;
        PmcWalletEngine engine = new PmcWalletEngine(root, directory, network);
        try { await Task.Run(delegate { engine.Connect(Path.Combine(directory, network, "wallet.db")); }); }
        finally { engine.Dispose(); }
    }
    /// <summary>
    /// The field is set to null before the awaited disposal, so code running during the await sees
    /// no engine. Disposal also finishes before ArchiveWalletEntry runs.
    /// </summary>
    private async Task RemoveWalletEntryAsync(PmcWalletEntry entry)
    {
        bool selectedWallet = SelectedWallet != null && SelectedWallet.Id == entry.Id;
        if (selectedWallet && wallet != null)
        {
            PmcWalletEngine old = wallet;
            wallet = null;
            await Task.Run(delegate { old.Dispose(); });
        }
        ArchiveWalletEntry(entry);
        walletCatalog.Wallets.Remove(entry);
        // Only mainnet and testnet2 are checked. A network whose remembered selection is this
        // entry loses that selection, so the saved catalog does not point at the removed entry.
        foreach (string network in new[] { "mainnet", "testnet2" })
        {
            string selectedId;
            if (walletCatalog.Selected.TryGetValue(network, out selectedId) && selectedId == entry.Id) walletCatalog.Selected.Remove(network);
        }
        walletCatalog.Save(WalletCatalogFile);
        // Wallet UI state is cleared only for the selected entry. The overlay and page switch
        // below run in both cases.
        if (selectedWallet)
        {
            if (appPin != null) appPin.ClearSession();
            receiveAddress.Clear();
            displayedWalletBalance = null;
            ResetSendState();
            walletBalance.Text = "— PRL"; walletHistory.Rows.Clear(); RenderWalletActivity();
        }
        walletLockOverlay.Visible = false;
        // Leaves only the Wallet page visible.
        foreach (KeyValuePair<string, Panel> page in pages) page.Value.Visible = page.Key == "Wallet";
        ShowWalletView("Wallets");
    }
    /// <summary>
    /// marketBusy prevents overlapping requests, and a call with no market client returns at once.
    /// lastMarketTick is stamped before the request, so it advances even when the quote fails.
    /// </summary>
    private async void RequestMarketPrice(bool force=false)
    {
        if (marketBusy || marketClient == null) return;
        marketBusy = true; lastMarketTick = DateTime.UtcNow;
        try
        {
            Func<PmcMarketState> work = delegate { return marketClient.Quote(DisplayCurrency, PriceRefreshMinutes, force); };
            marketState=await Task.Run(work);
            RenderWalletPrice(); RenderPoolProgress(); RefreshCostCards();
        }
        catch { walletFiat.Text="Cached "+DisplayCurrency+" estimate unavailable"; }
        finally { marketBusy=false; }
    }
    /// <summary>
    /// An exception from walletpassphrasechange reaches the caller before the PIN session is
    /// cleared or the message is set.
    /// </summary>
    private async Task ChangeWalletPasswordAsync(string oldPassword, string newPassword)
    {
        Func<object> work = delegate { return LocalWallet().Call("walletpassphrasechange", oldPassword, newPassword); };
        await Task.Run(work);
        oldPassword = null; newPassword = null;
        if (appPin != null) appPin.ClearSession();
        walletMessage.Text = "Wallet password changed. Older backup files still use their original password.";
    }
    /// <summary>
    /// A reset is refused while walletBusy is set, and it needs the user's confirmation in
    /// PmcWalletResetDialog.
    /// </summary>
    private async void ResetForgottenWallet()
    {
        if (walletBusy) { walletLockFeedback.Text = "Wait for the current wallet operation to finish."; return; }
        // The dialog is disposed however it closes.
        using (PmcWalletResetDialog dialog = new PmcWalletResetDialog())
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        walletBusy = true;
        // If any step throws, the later steps are skipped, so the PIN is kept when deletion fails.
        // walletBusy is cleared in every case.
        try
        {
            // The engine is released on a worker thread, then disposed and cleared before any file
            // is deleted.
            if (wallet != null) { await Task.Run(new Action(ReleaseWalletForReset)); wallet.Dispose(); wallet = null; }
            string selectedRoot = SelectedWalletRoot;
            // The path is read on the UI thread and passed to the worker as both arguments.
            await Task.Run(delegate { PmcWalletReset.DeleteOwnedDirectory(selectedRoot, selectedRoot); });
            appPin.Remove();
            // The marker holds the reset time in UTC round-trip "o" format. Its folder is created
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(WalletResetMarker));
            File.WriteAllText(WalletResetMarker, DateTime.UtcNow.ToString("o"));
            pinAccessUntil = DateTime.MinValue;
            receiveAddress.Text = "";
            displayedWalletBalance = null;
            ResetSendState();
            walletBalance.Text = "— PRL"; walletSync.Text = "No local wallet"; walletHistory.Rows.Clear(); RenderWalletActivity();
            walletMessage.Text = "Local wallet data and PIN deleted. Restore a recovery phrase or create a wallet to begin again.";
            RenderWalletPrice(); UpdatePinStatus(); ShowPage("Overview");
        }
        catch { walletLockFeedback.Text = "Wallet reset could not finish. Your PIN remains unless deletion completed. Close the wallet and try again."; }
        finally { walletBusy = false; }
    }
}
/// <summary>
/// Id is a new 32-hex-digit Guid for each report, and the server must echo it back.
/// </summary>
public sealed class PmcBugReport
{
    public string Id=Guid.NewGuid().ToString("N"), WhatHappened="", Errors="", ReplyEmail="", AppVersion="0.8.0 beta";
    public readonly List<PmcBugAttachment> Attachments=new List<PmcBugAttachment>();
}
public sealed class PmcBugAttachment { public string Name, ContentType; public byte[] Data; }
public sealed class PmcBugClient
{
    public const string Endpoint="https://reports.example/api/bug-report.php";
    /// <summary>
    /// Takes the UTF-8 JSON body and returns the response text. When no transport is given, the
    /// constructor falls back to Post.
    /// </summary>
    private readonly Func<byte[],string> transport;
    public PmcBugClient(Func<byte[],string> transport=null){this.transport=transport??Post;}
    public string Send(PmcBugReport report){
        // Requires at least 5 characters after trimming: "  hi  " trims to 2 and is rejected.
        if(report==null||string.IsNullOrWhiteSpace(report.WhatHappened)||report.WhatHappened.Trim().Length<5) throw new ArgumentException("Tell us what happened.");
        // These limits count the untrimmed text, while the payload sends trimmed text.
        if(report.WhatHappened.Length>8000||report.Errors.Length>8000) throw new ArgumentException("Please keep each description below 8,000 characters.");
        if(report.ReplyEmail.Length>254) throw new ArgumentException("Check your email address.");
        if(report.ReplyEmail.Length>0){ try{ var a=new System.Net.Mail.MailAddress(report.ReplyEmail); if(a.Address!=report.ReplyEmail||report.ReplyEmail.IndexOfAny(new[]{'\r','\n'})>=0) throw new Exception(); }catch{ throw new ArgumentException("Check your email address."); } }
        if(report.Attachments.Count>5) throw new ArgumentException("You can attach up to 5 files.");
        int total=0; var files=new List<object>();
        // Each file must have data of at most 2,500,000 bytes, a name of at most 160 characters,
        // and a content type of image/png or text/plain. Its raw size is added to total, and its
        // content is Base64-encoded.
        foreach(var a in report.Attachments) { if(a.Data==null||a.Data.Length>2500000||a.Name==null||a.Name.Length>160||(a.ContentType!="image/png"&&a.ContentType!="text/plain")) throw new ArgumentException("Check the attached files."); total+=a.Data.Length; files.Add(new Dictionary<string,object>{{"name",a.Name},{"contentType",a.ContentType},{"content",Convert.ToBase64String(a.Data)}}); }
        // The cap counts raw bytes. Base64 grows 6,000,000 bytes to 8,000,000 characters, which
        // fits under MaxJsonLength of 8,500,000 together with the text fields.
        if(total>6000000) throw new ArgumentException("Please keep attachments below 6 MB in total.");
        var serializer=new JavaScriptSerializer{MaxJsonLength=8500000};
        var payload=new Dictionary<string,object>{{"id",report.Id},{"whatHappened",report.WhatHappened.Trim()},{"errors",report.Errors.Trim()},{"replyEmail",report.ReplyEmail.Trim()},{"appVersion",report.AppVersion},{"attachments",files}};
        var responseText=transport(Encoding.UTF8.GetBytes(serializer.Serialize(payload)));
        var response=serializer.Deserialize<Dictionary<string,object>>(responseText);
        // Success needs ok equal to boolean true and an id whose string form equals the report's
        // Id. Anything else, including ok sent as the string "true", raises IOException.
        if(response==null||!response.ContainsKey("ok")||!Equals(response["ok"],true)||!response.ContainsKey("id")||Convert.ToString(response["id"])!=report.Id) throw new IOException("The report was not confirmed. Please try again.");
        return report.Id;
    }
    private static string Post(byte[] body){
        // Redirects are not followed. Connecting and each read or write time out after 20 seconds.
        var request=(HttpWebRequest)WebRequest.Create(Endpoint); request.Method="POST"; request.ContentType="application/json; charset=utf-8"; request.Accept="application/json"; request.AllowAutoRedirect=false; request.Timeout=20000; request.ReadWriteTimeout=20000; request.ContentLength=body.Length; request.UserAgent="Belterel-BugReport/1";
        // Any status other than 200 throws. A WebException carrying a 429 gets its own message,
        // and any other WebException becomes the generic connection message.
        try { using(var stream=request.GetRequestStream()) stream.Write(body,0,body.Length); using(var response=(HttpWebResponse)request.GetResponse()) { if(response.StatusCode!=HttpStatusCode.OK) throw new IOException(); using(var reader=new StreamReader(response.GetResponseStream())) return reader.ReadToEnd(); } }
        catch(WebException e){ var response=e.Response as HttpWebResponse; if(response!=null) using(response){ if((int)response.StatusCode==429) throw new IOException("Too many reports. Please try again in a few minutes."); } throw new IOException("Couldn’t send your report. Check your connection and try again."); }
    }
}
public static class PmcBugCapture
{
    /// <summary>
    /// Renders the whole form, paints over text controls, shrinks the image to fit 1600×1200
    /// without ever enlarging it, and returns PNG bytes.
    /// </summary>
    public static byte[] Capture(Form form){
        using(var full=new Bitmap(form.Width,form.Height)){
            form.DrawToBitmap(full,new Rectangle(Point.Empty,form.Size));
            using(var graphics=Graphics.FromImage(full)) Redact(form,form,graphics);
            // For a 2000×1000 form, scale = min(1, 0.8, 1.2) = 0.8, giving 1600×800. A 1000×700
            // form keeps scale 1.
            double scale=Math.Min(1.0,Math.Min(1600.0/full.Width,1200.0/full.Height));
            // Max(1, …) keeps each side at least one pixel.
            using(var small=new Bitmap(Math.Max(1,(int)(full.Width*scale)),Math.Max(1,(int)(full.Height*scale)))){
                using(var g=Graphics.FromImage(small)){g.InterpolationMode=InterpolationMode.HighQualityBicubic;g.DrawImage(full,new Rectangle(Point.Empty,small.Size));}
                using(var stream=new MemoryStream()){small.Save(stream,ImageFormat.Png);return stream.ToArray();}
            }
        }
    }
    /// <summary>
    /// Hidden controls and their children are skipped. A text-bearing control is covered with a
    /// flat fill and its children are not visited, while any other visible control is searched
    /// recursively.
    /// </summary>
    private static void Redact(Control root,Form form,Graphics graphics){
        foreach(Control child in root.Controls){
            if(!child.Visible) continue;
            if(child is TextBoxBase || child is PmcField || child is PmcAddressDisplay){
                // Converts the control's origin to screen coordinates, then subtracts the form's
                // screen position to get bitmap coordinates at any nesting depth.
                Point point=child.PointToScreen(Point.Empty); point.Offset(-form.Left,-form.Top);
                var rect=new Rectangle(point,child.ClientSize);
                using(var brush=new SolidBrush(Color.FromArgb(224,231,226))) graphics.FillRectangle(brush,rect);
            } else Redact(child,form,graphics);
        }
    }
}
public sealed class PmcBugButton : Button
{
    /// <summary>
    /// User painting with double buffering lets OnPaint draw the whole face instead of the default
    /// button.
    /// </summary>
    public PmcBugButton(){AccessibleName="Report a bug";AccessibleDescription="Capture the Belterel window and report a problem";Cursor=Cursors.Hand;SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}
    protected override void OnPaint(PaintEventArgs e){
        var g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias; g.Clear(Parent.BackColor);
        // Draws in a 36-unit square scaled to the shorter side and centered. On a 72×48 button, s
        // ≈ 1.33 and the square is shifted 12 pixels right.
        float s=Math.Min(Width,Height)/36f; g.TranslateTransform((Width-36*s)/2,(Height-36*s)/2); g.ScaleTransform(s,s);
        // A focused button gets a tinted fill instead of white.
        using(var fill=new SolidBrush(Focused?Color.FromArgb(195,231,209):Color.White)) g.FillEllipse(fill,1,1,34,34);
        using(var pen=new Pen(PmcStyle.Green,1.7f)){
            g.DrawEllipse(pen,12,12,12,15); g.DrawArc(pen,14,8,8,8,180,180); g.DrawLine(pen,18,13,18,26);
            // Draws three pairs of legs, at y = 15, 19 and 23.
            for(int y=15;y<=23;y+=4){g.DrawLine(pen,12,y,8,y-2);g.DrawLine(pen,24,y,28,y-2);}
            g.DrawLine(pen,15,9,12,6);g.DrawLine(pen,21,9,24,6);
        }
    }
}
