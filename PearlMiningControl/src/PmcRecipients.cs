/*
 * Keeps saved and recently used payment recipients, each with a name, address, network and UTC use
 * time, in a JSON file encrypted with Windows DPAPI for the current user. Load and Save are the
 * only code that reads or writes that file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed class PmcRecipient { public string Name, Address, Network; public DateTime UsedUtc; }

public sealed class PmcRecipientStore
{
    public List<PmcRecipient> Saved=new List<PmcRecipient>();
    public List<PmcRecipient> Recent=new List<PmcRecipient>();

    public static PmcRecipientStore Load(string path)
    {
        try {
            // Any failure yields an empty store, for example a missing file, data encrypted by
            // another user, or bad JSON.
            return new JavaScriptSerializer().Deserialize<PmcRecipientStore>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser)))??new PmcRecipientStore();
        } catch { return new PmcRecipientStore(); }
    }
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var json=new JavaScriptSerializer().Serialize(this);
        var data=ProtectedData.Protect(Encoding.UTF8.GetBytes(json),null,DataProtectionScope.CurrentUser);
        var temp=path+".tmp"; File.WriteAllBytes(temp,data);
        if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path);
    }
}
