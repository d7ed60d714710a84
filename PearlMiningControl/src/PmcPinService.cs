/*
 * Keeps an app PIN and an optional remembered wallet password on disk in one directory, each
 * stored as JSON encrypted with DPAPI for the current user plus fixed entropy. Set stores a salted
 * PBKDF2 hash and drops any session. Verify checks a PIN against that hash and keeps a failure
 * count with growing lockouts, and a separate attempts file applies the same lockout to
 * wallet-password tries. WalletPasswordAfterPin releases the remembered password only after a
 * correct PIN and only while the machine has not restarted since RememberWallet saved it.
 * PmcAccessDialog collects a PIN, plus a confirmation in setup mode, and passes it to a validation
 * callback.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Drawing.Drawing2D; using System.Globalization; using System.IO; using System.Net; using System.Net.Sockets; using System.Security.Principal; using System.Reflection; using System.Diagnostics; using System.Security.AccessControl; using System.Security.Cryptography; using System.Runtime.InteropServices; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization; using System.Windows.Forms; using System.IO; using System.Security.AccessControl; using System.Security.Cryptography; using System.Security.Principal; using System.Text; using System.Runtime.InteropServices; using System.Text.RegularExpressions; using System.Web.Script.Serialization; using System.Diagnostics;

/// <summary>
/// Serves as the PIN record and is reused for the password-attempts file, where Salt and Hash stay
/// null. RetryUtc defaults to DateTime.MinValue, which never blocks.
/// </summary>
public sealed class PmcPinState{public string Salt,Hash;public int Failures;public DateTime RetryUtc;}
/// <summary>
/// Holds the remembered wallet password together with the uptime and the derived boot time at the
/// moment it was saved, so a restart can be detected.
/// </summary>
public sealed class PmcSessionState{public string Password;public DateTime BootUtc;public ulong Uptime;}
public sealed class PmcPinService{
    readonly string directory;
    /// <summary>
    /// On other platforms the wrapper below reads the first field of /proc/uptime, which is in
    /// seconds, and scales it to milliseconds.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GetTickCount64")] private static extern ulong KernelTickCount64();
    // Milliseconds since the machine started; kernel32 is Windows only.
    static ulong GetTickCount64(){if(Environment.OSVersion.Platform==PlatformID.Win32NT)return KernelTickCount64();return (ulong)(double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0],CultureInfo.InvariantCulture)*1000);}
    readonly JavaScriptSerializer json=new JavaScriptSerializer();
    public PmcPinService(string path){directory=path;}
    string PinPath{get{return Path.Combine(directory,"app-pin.bin");}}
    string SessionPath{get{return Path.Combine(directory,"wallet-session.bin");}}
    /// <summary>
    /// PIN protection is on exactly when the PIN file exists. Deleting it through Remove turns
    /// protection off and makes Verify return false.
    /// </summary>
    public bool Enabled{get{return File.Exists(PinPath);}}
    /// <summary>
    /// Writes to a .tmp sibling and then replaces or moves it over the target, so an interrupted
    /// write leaves the old file rather than a truncated one. The plaintext bytes are zeroed even
    /// if encryption or writing throws. On Windows the directory ACL is reset before every save.
    /// </summary>
    void Save(string path,object data){Directory.CreateDirectory(directory);if(Environment.OSVersion.Platform==PlatformID.Win32NT)Protect();byte[] plain=Encoding.UTF8.GetBytes(json.Serialize(data));try{byte[] secret=ProtectedData.Protect(plain,entropy,DataProtectionScope.CurrentUser);string partial=path+".tmp";File.WriteAllBytes(partial,secret);if(File.Exists(path))File.Replace(partial,path,null);else File.Move(partial,path);}finally{Array.Clear(plain,0,plain.Length);}}
    /// <summary>
    /// Replaces the directory ACL. Inherited rules are switched off and not copied, the current
    /// user becomes owner, and only that user gets full control, which subfolders and files
    /// inherit.
    /// </summary>
    void Protect(){var user=WindowsIdentity.GetCurrent().User;var acl=new DirectorySecurity();acl.SetAccessRuleProtection(true,false);acl.SetOwner(user);acl.AddAccessRule(new FileSystemAccessRule(user,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));Directory.SetAccessControl(directory,acl);}
    /// <summary>
    /// Decryption succeeds only for the same Windows user and the same entropy bytes that Save
    /// used. The decrypted buffer is zeroed after deserializing.
    /// </summary>
    T Read<T>(string path){byte[] plain=ProtectedData.Unprotect(File.ReadAllBytes(path),entropy,DataProtectionScope.CurrentUser);try{return json.Deserialize<T>(Encoding.UTF8.GetString(plain));}finally{Array.Clear(plain,0,plain.Length);}}
    /// <summary>
    /// Uses PBKDF2 with SHA-256 and 150,000 iterations to produce a 32-byte key. Set and Verify
    /// share these parameters, so changing them makes every stored PIN stop matching.
    /// </summary>
    static byte[] Derive(string pin,byte[] salt){using(var pbkdf2=new Rfc2898DeriveBytes(pin,salt,150000,HashAlgorithmName.SHA256))return pbkdf2.GetBytes(32);}
    /// <summary>
    /// Accepts only 6 to 12 digits, and null is rejected as empty. A fresh random 32-byte salt is
    /// drawn each time and failures start at zero. Any remembered wallet session is deleted, so a
    /// new PIN always starts without a stored password.
    /// </summary>
    public void Set(string pin){if(!Regex.IsMatch(pin??"","^[0-9]{6,12}$"))throw new ArgumentException("Use 6–12 digits for your app PIN.");byte[] salt=new byte[32];using(var random=RandomNumberGenerator.Create())random.GetBytes(salt);Save(PinPath,new PmcPinState{Salt=Convert.ToBase64String(salt),Hash=Convert.ToBase64String(Derive(pin,salt))});ClearSession();}
    /// <summary>
    /// Throws while a lockout is active rather than returning false, so callers can show the retry
    /// time. The hashes are compared without an early exit: the length difference and every byte
    /// XOR are ORed together. Success resets the counter and rewrites the file. From the fifth
    /// failure on, the lockout lasts 30·2^(failures−5) seconds capped at 900: 5→30, 6→60, 9→480,
    /// and 10 or more→900. The count is not reset when a lockout expires, so the next miss locks
    /// again.
    /// </summary>
    public bool Verify(string pin){if(!Enabled)return false;var state=Read<PmcPinState>(PinPath);if(state.RetryUtc>DateTime.UtcNow)throw new InvalidOperationException("Too many attempts. Try again after "+state.RetryUtc.ToLocalTime().ToString("HH:mm:ss")+".");byte[] expected=Convert.FromBase64String(state.Hash),actual=Derive(pin??"",Convert.FromBase64String(state.Salt));int different=actual.Length^expected.Length;for(int index=0;index<actual.Length&&index<expected.Length;index++)different|=actual[index]^expected[index];Array.Clear(actual,0,actual.Length);if(different==0){state.Failures=0;state.RetryUtc=DateTime.MinValue;Save(PinPath,state);return true;}state.Failures++;if(state.Failures>=5)state.RetryUtc=DateTime.UtcNow.AddSeconds(Math.Min(900,30*Math.Pow(2,Math.Min(5,state.Failures-5))));Save(PinPath,state);return false;}
    string PasswordAttemptsPath{get{return Path.Combine(directory,"wallet-password-attempts.bin");}}
    /// <summary>
    /// Only checks the lockout and does not count an attempt. A missing file means no failures.
    /// </summary>
    public void CheckPasswordAttempts(){if(!File.Exists(PasswordAttemptsPath))return;var state=Read<PmcPinState>(PasswordAttemptsPath);if(state.RetryUtc>DateTime.UtcNow)throw new InvalidOperationException("Too many attempts. Try again after "+state.RetryUtc.ToLocalTime().ToString("HH:mm:ss")+".");}
    /// <summary>
    /// Uses the same schedule as Verify but its own file, so PIN and password failures are counted
    /// separately. ClearPasswordAttempts is the only reset.
    /// </summary>
    public void FailPasswordAttempt(){var state=File.Exists(PasswordAttemptsPath)?Read<PmcPinState>(PasswordAttemptsPath):new PmcPinState();state.Failures++;if(state.Failures>=5)state.RetryUtc=DateTime.UtcNow.AddSeconds(Math.Min(900,30*Math.Pow(2,Math.Min(5,state.Failures-5))));Save(PasswordAttemptsPath,state);}
    public void ClearPasswordAttempts(){if(File.Exists(PasswordAttemptsPath))File.Delete(PasswordAttemptsPath);}
    public void Remove(){ClearPasswordAttempts();ClearSession();if(File.Exists(PinPath))File.Delete(PinPath);}
    /// <summary>
    /// Does nothing without a PIN, so a password is never stored unless a PIN guards it. The boot
    /// time is estimated as now minus uptime: an uptime of 3,600,000 ms read at 12:00 UTC gives
    /// 11:00.
    /// </summary>
    public void RememberWallet(string password){if(!Enabled)return;ulong uptime=GetTickCount64();Save(SessionPath,new PmcSessionState{Password=password,Uptime=uptime,BootUtc=DateTime.UtcNow.AddMilliseconds(-(double)uptime)});}
    public bool HasWalletSession{get{return ReadWalletSession()!=null;}}
    PmcSessionState ReadWalletSession(){
        if(!Enabled||!File.Exists(SessionPath))return null;
        // Drops the session when the current uptime is below the saved one, meaning the counter
        // restarted. It also drops it when the recomputed boot time differs from the saved one by
        // more than 5 seconds. Any decrypt or parse error deletes the file too and yields null.
        try{var state=Read<PmcSessionState>(SessionPath);ulong uptime=GetTickCount64();var boot=DateTime.UtcNow.AddMilliseconds(-(double)uptime);if(uptime<state.Uptime||Math.Abs((boot-state.BootUtc).TotalSeconds)>5){ClearSession();return null;}return state;}catch{ClearSession();return null;}
    }
    public string WalletPasswordAfterPin(string pin){
        // Verify runs first, so a wrong PIN counts toward the lockout even when no session exists.
        if(!Verify(pin))throw new InvalidOperationException("Incorrect PIN.");
        var state=ReadWalletSession();
        if(state==null)throw new InvalidOperationException("Enter the wallet password again after restarting Windows.");
        return state.Password;
    }
    public void ClearSession(){if(File.Exists(SessionPath))File.Delete(SessionPath);}
    /// <summary>
    /// Save and Read must use the same bytes; changing them makes every existing file
    /// undecryptable.
    /// </summary>
    static readonly byte[] entropy=Encoding.UTF8.GetBytes("PearlMiningControl.AppAccess.v1");
}
public sealed class PmcAccessDialog:Form{
    /// <summary>
    /// Both boxes mask their input. The repeat box is added to the form only in setup mode.
    /// </summary>
    readonly TextBox entry=new TextBox{Tag="HideAll"},repeat=new TextBox{Tag="HideAll"};readonly Label feedback=new Label();
    public string Value{get{return entry.Text;}}
    /// <summary>
    /// The accept handler compares the repeat box only in setup mode and then calls validate. If
    /// validate returns false, an incorrect-PIN message appears and the entry is cleared. Any
    /// exception, such as a lockout or a rejected PIN format, has its message shown and the dialog
    /// stays open. DialogResult becomes OK only after validate returns true.
    /// </summary>
    public PmcAccessDialog(string title,string message,bool setup,Func<string,bool> validate){Text=title;ClientSize=new Size(510,setup?350:275);FormBorderStyle=FormBorderStyle.FixedDialog;StartPosition=FormStartPosition.CenterParent;MaximizeBox=MinimizeBox=false;Font=PmcTypography.Make(10F,FontStyle.Regular);Controls.Add(new Label{Text=message,Bounds=new Rectangle(24,24,462,62)});entry.SetBounds(24,103,462,42);entry.UseSystemPasswordChar=true;Controls.Add(entry);if(setup){Controls.Add(new Label{Text="Repeat PIN",Bounds=new Rectangle(24,162,462,24)});repeat.SetBounds(24,193,462,42);repeat.UseSystemPasswordChar=true;Controls.Add(repeat);}feedback.SetBounds(24,setup?248:158,462,36);feedback.ForeColor=Color.FromArgb(170,60,45);Controls.Add(feedback);var accept=new PmcButton{Text=setup?"Save PIN":"Continue",Bounds=new Rectangle(306,ClientSize.Height-56,180,38)};accept.Click+=delegate{try{if(setup&&entry.Text!=repeat.Text){feedback.Text="The PINs do not match.";return;}if(!validate(entry.Text)){feedback.Text="Incorrect PIN. Try again.";entry.Clear();return;}DialogResult=DialogResult.OK;Close();}catch(Exception error){feedback.Text=error.Message;}};Controls.Add(accept);AcceptButton=accept;WalletDialogTheme.Apply(this);Shown+=delegate{ActiveControl=entry;entry.Focus();};}
    /// <summary>
    /// Clears both text boxes on dispose so the typed PIN does not remain in the controls.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing){entry.Clear();repeat.Clear();}base.Dispose(disposing);}
}
