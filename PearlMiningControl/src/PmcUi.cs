/*
 * Provides a panel with eased wheel scrolling, a first-run window that walks through wallet setup,
 * a wallet password check over RPC, and a holder for payout settings. The welcome form starts on
 * Choose, goes to Wallet, then to Backup for a new wallet or straight to Preferences for a
 * recovered one. Each step clears the body panel and places controls at coordinates in a
 * 680-unit-wide design that Arrange rescales. Wallet work runs through the delegates given to the
 * constructor, and the busy, created, confirmed and restoring flags guard against repeated clicks
 * and early closing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

/// <summary>
/// Replaces the instant jump of a wheel scroll with an animated glide toward a target offset when
/// PmcMotion.Enabled is set.
/// </summary>
public sealed class PmcPagePanel : Panel
{
    /// <summary>
    /// Ticks about sixty times a second, and each tick moves the scroll offset one step closer to
    /// the target.
    /// </summary>
    private readonly Timer wheelTimer;
    /// <summary>
    /// Both offsets are in pixels, positive downward: the negation of AutoScrollPosition.Y.
    /// </summary>
    private double position;
    private double target;
    /// <summary>
    /// Set only while SetScroll writes the position, so OnScroll can tell the panel's own writes
    /// from the user moving the scrollbar.
    /// </summary>
    private bool moving;

    public PmcPagePanel()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        wheelTimer = new Timer();
        wheelTimer.Interval = 16;
        wheelTimer.Tick += (s, e) => Advance();
        Disposed += (s, e) => wheelTimer.Dispose();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if (!AutoScroll || !VerticalScroll.Visible) { base.OnMouseWheel(e); return; }
        // When no animation is running, this resyncs to the real offset. Notches that arrive
        // mid-glide add to the pending target instead.
        if (!wheelTimer.Enabled) { position = target = -AutoScrollPosition.Y; }
        // Each 120-unit notch moves 90 px. For example, Delta -240 at target 100 gives 280,
        // clamped between 0 and the last reachable offset, Maximum - LargeChange + 1.
        target = Math.Max(0, Math.Min(VerticalScroll.Maximum - VerticalScroll.LargeChange + 1, target - e.Delta / 120.0 * 90.0));
        var handled = e as HandledMouseEventArgs;
        // Marking the event handled stops the default wheel scroll from also running.
        if (handled != null) handled.Handled = true;
        if (PmcMotion.Enabled) wheelTimer.Start(); else { position = target; SetScroll(); }
    }

    private void SetScroll()
    {
        moving = true;
        // AutoScrollPosition reads back negative but is assigned positive, so X is negated to keep
        // the horizontal offset.
        try { AutoScrollPosition = new Point(Math.Max(0, -AutoScrollPosition.X), (int)Math.Round(position)); }
        finally { moving = false; }
    }

    private void Advance()
    {
        // Covers 24% of the remaining gap per tick. Going from 0 to 100 gives 24, then 42.24, then
        // about 56.1.
        position += (target - position) * 0.24;
        // Snaps to the target once within 0.8 px, since the easing alone would never reach it
        // exactly.
        if (Math.Abs(target - position) < 0.8) { position = target; wheelTimer.Stop(); }
        SetScroll();
    }

    protected override void OnScroll(ScrollEventArgs e)
    {
        base.OnScroll(e);
        // A scroll the user starts cancels any glide and resyncs both offsets to where the bar now
        // sits.
        if (!moving) { wheelTimer.Stop(); position = target = -AutoScrollPosition.Y; }
    }
}

public sealed class BelterelWelcome : Form, IBelterelWindowFrame
{
    /// <summary>
    /// Restores Normal first so the new Bounds land on the chosen screen's working area, then
    /// maximizes there.
    /// </summary>
    public void PresentOn(Screen display)
    {
        StartPosition = FormStartPosition.Manual;
        WindowState = FormWindowState.Normal;
        Bounds = display.WorkingArea;
        MaximizedBounds = Rectangle.Empty;
        WindowState = FormWindowState.Maximized;
    }

    public void PrepareMaximize() {
        MaximizedBounds = Rectangle.Empty;
    }

    protected override void WndProc(ref Message message)
    {
        // When Before returns true, the message is consumed and default processing is skipped.
        if (BelterelNativeFrame.Before(this, ref message)) return;
        base.WndProc(ref message);
        BelterelNativeFrame.After(this, ref message);
    }
    /// <summary>
    /// Called with the restore flag, the password and the seed (empty when creating); it returns
    /// the recovery phrase.
    /// </summary>
    private readonly Func<bool,string,string,System.Threading.Tasks.Task<string>> create;
    private readonly Func<System.Threading.Tasks.Task> confirmWallet;
    /// <summary>
    /// Receives the currency code, the electricity rate and the mining mode index, or null, null
    /// and -1 when setup is skipped.
    /// </summary>
    private readonly Action<string,decimal?,int> finish;
    private readonly Panel body = new Panel();
    private Label feedback = new Label();
    private readonly BelterelWindowBar bar;
    private TextBox password,repeat,seed; private ComboBox currency,mode;
    private NumericUpDown rate; private CheckBox useRate,backedUp;
    /// <summary>
    /// The recovery phrase is held only until the backup is confirmed or the form is disposed.
    /// </summary>
    private bool busy,created,confirmed,restoring; private string recovery;

    public BelterelWelcome(Func<bool,string,string,System.Threading.Tasks.Task<string>> createWallet,Func<System.Threading.Tasks.Task> confirm,Action<string,decimal?,int> completed,string[] profiles,bool existing)
    {
        create=createWallet;confirmWallet=confirm;finish=completed;
        Text="Belterel — Welcome"; BackColor=PmcStyle.Paper;Font=PmcTypography.Make(11,FontStyle.Regular);
        FormBorderStyle=FormBorderStyle.None;
        MaximizedBounds=Rectangle.Empty;WindowState=FormWindowState.Maximized;
        MinimumSize=new Size(900,600);
        bar=new BelterelWindowBar(this);
        Controls.Add(bar);
        body.BackColor=PmcStyle.Paper;
        Controls.Add(body);body.BringToFront();
        Resize+=(s,e)=>Arrange();
        // Closing is refused while an operation runs, or once a new wallet exists but its backup
        // was not confirmed. Recovered wallets are exempt because restoring is set.
        FormClosing += (s, e) => {
            if (busy || (created && !confirmed && !restoring)) {
                e.Cancel = true;
                if (!busy) MessageBox.Show(this, "Record your recovery phrase and press Continue before leaving this step.", "Back up your wallet");
            }
        };
        // Tag carries the mining mode names until Preferences fills its list from them.
        Tag=profiles;Choose(existing);
        Shown += (s, e) => Arrange();
    }
    private void Arrange()
    {
        bar.Arrange();
        // The body is 680 design units scaled for DPI, but never wider than the client area minus
        // 48 px.
        int w = Math.Min(PmcDpi.U(this, 680), ClientSize.Width - 48);
        body.SetBounds((ClientSize.Width - w) / 2,
            Math.Max(bar.Bottom + 12, (ClientSize.Height - PmcDpi.U(this, 530)) / 2),
            w, Math.Min(PmcDpi.U(this, 530), ClientSize.Height - bar.Height - 24));
        // X and width scale with the body's actual width; y and height scale with DPI. For
        // example, x=120 in a 340 px wide body lands at 60.
        foreach (Control c in body.Controls) {
            var t = c.Tag as int[];
            if (t != null) c.SetBounds((int)(t[0] * body.Width / 680.0), PmcDpi.U(this, t[1]), (int)(t[2] * body.Width / 680.0), PmcDpi.U(this, t[3]));
        }
    }
    /// <summary>
    /// Stores the design rectangle in Tag so every later Arrange can reposition the control.
    /// </summary>
    private T Place<T>(T c,int x,int y,int w,int h) where T:Control
    { c.Tag=new[]{x,y,w,h};body.Controls.Add(c);Arrange();return c; }
    private Label TextAt(string text,int y,int size,int height)
    { return Place(new Label{Text=text,TextAlign=ContentAlignment.MiddleCenter,ForeColor=PmcStyle.Ink,Font=PmcTypography.Make(size)},0,y,680,height); }
    private Button ActionAt(string text,int x,int y,int w,Action action,bool primary)
    { var b=Place(new PmcButton{Text=text,BackColor=primary?PmcStyle.Green:Color.White,ForeColor=primary?Color.White:PmcStyle.Green,Font=PmcTypography.Make(11,FontStyle.Bold)},x,y,w,46);b.Click+=(s,e)=>action();return b; }
    /// <summary>
    /// Copies the full nested list before disposing, since disposing a control removes it from the
    /// collection being walked.
    /// </summary>
    private void Clear(){foreach(var c in new List<Control>(Items(body)))c.Dispose();body.Controls.Clear();feedback.Text="";}
    private static IEnumerable<Control> Items(Control p){foreach(Control c in p.Controls){yield return c;foreach(var child in Items(c))yield return child;}}
    /// <summary>
    /// An empty detail string leaves out the third header line.
    /// </summary>
    private void Header(string step,string title,string detail){TextAt(step,0,10,25);TextAt(title,43,28,55);if(detail!="")TextAt(detail,107,11,45);}
    private void Choose(bool existing)
    {
        Clear();Header("WELCOME TO BELTEREL","Your crypto starts here.","Set up your Pearl wallet, then make Belterel yours.");
        if(existing)ActionAt("Use existing wallet",120,195,440,Preferences,true);
        else
        {
            ActionAt("Create a wallet",120,180,440,()=>Wallet(false),true);
            ActionAt("Recover a wallet",120,246,440,()=>Wallet(true),false);
        }
        ActionAt("Skip setup",220,340,240,()=>Complete(true),false);
        TextAt("Windows · One supported NVIDIA GPU for mining",435,10,30);
    }
    private void Wallet(bool restore)
    {
        // A fresh feedback label is needed because Clear disposed the previous one along with the
        // body.
        Clear();feedback=new Label{ForeColor=PmcStyle.Green,TextAlign=ContentAlignment.MiddleCenter};restoring=restore;
        Header("01 / YOUR WALLET",restore?"Welcome back.":"Create your wallet.","Your password and recovery phrase stay on this PC.");
        int y=165;
        if(restore)
        {
            TextAt("Recovery phrase or hex seed",y,11,26);
            seed=Place(new TextBox{UseSystemPasswordChar=true,BorderStyle=BorderStyle.FixedSingle,Font=PmcTypography.Make(12)},80,y+32,520,36);
            y+=85;
        }
        TextAt("Wallet password · at least 12 characters",y,11,25);
        password=Place(new TextBox{UseSystemPasswordChar=true,Font=PmcTypography.Make(12)},80,y+30,520,36);
        TextAt("Confirm password",y+77,11,25);
        repeat=Place(new TextBox{UseSystemPasswordChar=true,Font=PmcTypography.Make(12)},80,y+107,520,36);
        // Sits lower when restoring because the seed field pushes the password fields down by 85.
        Place(feedback,40,restore?430:365,600,38);
        ActionAt(restore?"Recover wallet":"Create wallet",220,475,240,Create,true);
        ActionAt("Back",20,475,140,()=>Choose(false),false);
        StyleInputs();
    }
    private void StyleInputs()
    {
        // Fields that styling turned into PmcField get their current pixel Top converted back to
        // design units, dividing by DPI/96 when PmcDpi is ready, so Arrange keeps them in place at
        // height 42.
        PmcStyle.Apply(body);foreach(Control c in body.Controls)if(c is PmcField)c.Tag=new[]{80,(int)Math.Round(c.Top/(PmcDpi.Ready?PmcDpi.CurrentDpi/96.0:1.0)),520,42};Arrange();
    }
    private async void Create()
    {
        if(busy)return;
        // Checks length before matching, but both failures show the same message.
        if(password.Text.Length<12||password.Text!=repeat.Text){feedback.Text="Use matching passwords of at least 12 characters.";return;}
        if(restoring && string.IsNullOrWhiteSpace(seed.Text)){feedback.Text="Enter your recovery phrase.";return;}
        busy=true;body.Enabled=false;
        // On a retried recovery after creation succeeded but confirmation failed, the wallet is
        // not created a second time.
        try{if(!(restoring&&created))recovery=await create(restoring,password.Text,restoring?seed.Text:"");created=true;
            if(restoring)
            {
                // Recovery skips the backup step, since the user already holds the phrase.
                await confirmWallet();confirmed=true;password.Clear();repeat.Clear();seed.Clear();Preferences();
            }
            else{password.Clear();repeat.Clear();Backup();}}
        catch(Exception ex){feedback.Text=ex.Message;}finally{busy=false;body.Enabled=true;}
    }
    private void Backup()
    {
        Clear();Header("02 / KEEP IT SAFE","Back up your wallet.","Write this down offline. Anyone with it can access your funds.");
        // Shown unmasked and read-only so it can be copied down.
        TextBox phrase=Place(new TextBox{Text=recovery,Multiline=true,ReadOnly=true,UseSystemPasswordChar=false,Font=PmcTypography.Make(13),BorderStyle=BorderStyle.FixedSingle},40,175,600,145);
        backedUp=Place(new PmcToggle{Text="I have safely recorded my recovery phrase."},40,345,600,40);
        // Rechecks the toggle and busy inside the handler, in addition to the button's enabled
        // state.
        Button next=ActionAt("Continue",220,420,240,async()=>{if(!backedUp.Checked||busy)return;
            busy=true;body.Enabled=false;
            // The phrase is wiped from the box and the field only after confirmation succeeds; a
            // failure leaves it visible for another try.
            try{await confirmWallet();confirmed=true;phrase.Clear();recovery=null;Preferences();}
            catch(Exception ex){MessageBox.Show(this,ex.Message,"Wallet setup");}
            finally{busy=false;body.Enabled=true;}
        },true);next.Enabled=false;backedUp.CheckedChanged+=(s,e)=>next.Enabled=backedUp.Checked;
    }
    private void Preferences()
    {
        Clear();Header("03 / MAKE IT YOURS","A few simple settings.","You can change these any time in Settings.");
        TextAt("Display currency",160,11,25);currency=Place(new ModernComboBox{DropDownStyle=ComboBoxStyle.DropDownList},150,195,380,34);
        currency.Items.AddRange(new object[]{"GBP","USD","EUR","UAH","PLN","CAD","AUD","CHF","JPY","INR"});currency.SelectedIndex=0;
        TextAt("Mining mode",245,11,25);mode=Place(new ModernComboBox{DropDownStyle=ComboBoxStyle.DropDownList},150,280,380,34);
        // Needs at least one mode name, because SelectedIndex 0 on an empty list throws.
        mode.Items.AddRange((string[])Tag);mode.SelectedIndex=0;
        // The rate defaults to 0.25 with four decimals and stays disabled until the toggle is on.
        useRate=Place(new PmcToggle{Text="Estimate electricity costs"},150,333,380,34);rate=Place(new NumericUpDown{DecimalPlaces=4,Minimum=0,Maximum=100000,Increment=.01M,Value=.25M,Font=PmcTypography.Make(13)},150,380,380,42);rate.Enabled=false;
        useRate.CheckedChanged+=(s,e)=>rate.Enabled=useRate.Checked;
        ActionAt("Open Belterel",220,475,240,()=>Complete(false),true);
        ActionAt("Skip",20,475,140,()=>Complete(true),false);
        StyleInputs();
    }
    /// <summary>
    /// Skipping from the first screen works because, with skip true, the short-circuits never read
    /// currency, useRate or mode, which do not exist yet.
    /// </summary>
    private void Complete(bool skip){if(busy)return;finish(skip?null:Convert.ToString(currency.SelectedItem),skip||!useRate.Checked?(decimal?)null:rate.Value,skip?-1:mode.SelectedIndex);DialogResult=DialogResult.OK;Close();}
    /// <summary>
    /// Clears secrets still held in the field and in the text boxes before the controls are torn
    /// down.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if(disposing)
        {
            recovery=null;
            if(password!=null&&!password.IsDisposed)password.Clear();
            if(seed!=null&&!seed.IsDisposed)seed.Clear();
        }
        base.Dispose(disposing);
    }
}
#region Wallet, network and payouts
public static class PmcWalletPasswordCheck
{
    /// <summary>
    /// Unlocks the wallet with a one-second timeout and locks it again at once, so a call that gets
    /// through leaves it locked. An empty password is rejected before any RPC is made.
    /// </summary>
    public static void Verify(IPmcWalletRpc rpc, string password)
    {
        if (string.IsNullOrEmpty(password)) throw new InvalidOperationException("Enter your wallet password.");
        rpc.Call("walletpassphrase", password, 1);
        rpc.Call("walletlock");
    }
}
/// <summary>
/// A plain data holder; no member here reads or checks its values.
/// </summary>
public sealed class PmcPayoutSettings{public string Address,Worker,IpHint;public decimal Threshold,Minimum,Maximum;}
#endregion
