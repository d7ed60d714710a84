/*
 * Stores the wallet list and per-key selections as plain JSON with a previous-copy fallback, and
 * maps each wallet to its data folder per network. It also supplies a small dialog for entering a
 * wallet name. Load validates every entry through the same folder mapping used at run time, and
 * Save keeps the replaced file as the fallback that Load tries second.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;

public sealed class PmcWalletEntry
{
    public string Id; public string Name; public bool Legacy;
}

public sealed class PmcWalletCatalog
{
    public static string BaseDirectory { get {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PearlMiningControl", "Wallets"); } }
    public static string EntryDirectory(PmcWalletEntry entry, string network)
    {
        // Only these two network names are accepted. Legacy or null entries share one folder per
        // network. Other entries need an Id of exactly 32 hex digits with no hyphens, which is
        // rebuilt in lowercase for the path.
        if(network!="mainnet" && network!="testnet2") throw new InvalidDataException("Unsupported network.");
        if(entry==null || entry.Legacy) return Path.Combine(BaseDirectory, network);
        Guid id; if(!Guid.TryParseExact(entry.Id,"N",out id)) throw new InvalidDataException("Invalid wallet identifier.");
        return Path.Combine(BaseDirectory, "vaults", id.ToString("N"), network);
    }
    public List<PmcWalletEntry> Wallets=new List<PmcWalletEntry>();
    public Dictionary<string,string> Selected=new Dictionary<string,string>();

    public static PmcWalletCatalog Load(string path)
    {
        // Each candidate is tried in turn, and any parse or validation error moves on to the
        // backup.
        foreach(var candidate in new[]{path,path+".previous"}) if(File.Exists(candidate)) try {
            var c=new JavaScriptSerializer().Deserialize<PmcWalletCatalog>(File.ReadAllText(candidate));
            if(c==null || c.Wallets==null || c.Selected==null) continue;
            var ids=new HashSet<string>();
            // Rejects blank names, names over 40 characters and repeated Ids. The mainnet call
            // only validates the Id.
            foreach(var w in c.Wallets) { if(w==null || string.IsNullOrWhiteSpace(w.Name) || w.Name.Length>40 || !ids.Add(w.Id)) throw new InvalidDataException(); EntryDirectory(w,"mainnet"); }
            return c;
        } catch { continue; }
        // If a file exists but neither copy is valid, throwing avoids returning a default list
        // that a later Save would write over it.
        if(File.Exists(path) || File.Exists(path+".previous")) throw new InvalidDataException("Wallet list needs recovery. Your encrypted wallet files have not been changed.");
        return new PmcWalletCatalog{Wallets={new PmcWalletEntry{Id="legacy",Name="Main",Legacy=true}}};
    }
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var temp=path+".tmp"; File.WriteAllText(temp,new JavaScriptSerializer().Serialize(this));
        // File.Replace moves the old file to .previous, which Load falls back to.
        if(File.Exists(path)) File.Replace(temp,path,path+".previous"); else File.Move(temp,path);
    }
}

public sealed class PmcNameDialog : Form
{
    readonly TextBox input=new TextBox();
    public string Value{get{return input.Text.Trim();}}
    public PmcNameDialog(string title, string value)
    {
        Text=title; ClientSize=new Size(460,200); BackColor=PmcStyle.Paper; StartPosition=FormStartPosition.CenterParent;
        FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=MinimizeBox=false; Font=PmcTypography.Make(11);
        input.Text=value; input.MaxLength=40; input.SetBounds(24,32,412,42); Controls.Add(input);
        var save=new PmcButton{Text="Save",BackColor=PmcStyle.Green,ForeColor=Color.White,Bounds=new Rectangle(242,124,194,46)};
        // Save closes the dialog only if the trimmed name is non-empty. The 40-character box limit
        // matches Load's check.
        save.Click+=delegate{ if(Value.Length>0){ DialogResult=DialogResult.OK; Close(); } };
        var cancel=new PmcButton{Text="Cancel",Bounds=new Rectangle(24,124,194,46),DialogResult=DialogResult.Cancel};
        Controls.Add(save); Controls.Add(cancel); AcceptButton=save; CancelButton=cancel; 
        WalletDialogTheme.Apply(this);
        Shown+=delegate{ input.Focus(); input.SelectAll(); };
    }
}
