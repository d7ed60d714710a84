/*
 * Builds the modal forms for creating or restoring a wallet, backing up its recovery phrase and
 * confirming a payment, each finished by WalletDialogTheme. A form sets DialogResult to OK only
 * after its own checks pass. Callers must read the entered secret through the public property
 * before disposal, because disposing or closing clears the text boxes.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

public sealed class WalletSetupDialog : Form
{
    readonly TextBox password=new TextBox{Tag="HideAll"}, repeat=new TextBox{Tag="HideAll"}, seed=new TextBox();
    public string Password{get{return password.Text;}} public string Seed{get{return seed.Text;}}
    /// <summary>
    /// With restore false, the seed label and box stay hidden and no seed is required.
    /// </summary>
    public WalletSetupDialog(bool restore)
    {
        Text=restore ? "Restore Pearl wallet" : "Create Pearl wallet"; ClientSize=new Size(650,390);
        FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false; StartPosition=FormStartPosition.CenterParent;
        Font=PmcTypography.Make(10);
        BackColor=PmcStyle.Paper;
        Controls.Add(new Label{Text=restore ? "Enter your recovery phrase or hex seed locally. Existing wallet files are not read or modified." : "Create a separate local Pearl wallet. You will need to record its recovery phrase.", Bounds=new Rectangle(24,22,600,60)});
        var seedLabel=new Label{Text="Recovery phrase / hex seed", Bounds=new Rectangle(24,93,600,24), Visible=restore}; Controls.Add(seedLabel);
        seed.SetBounds(24,121,600,29); seed.UseSystemPasswordChar=true; seed.Visible=restore; Controls.Add(seed);
        Controls.Add(new Label{Text="Wallet password (at least 12 characters)", Bounds=new Rectangle(24,173,600,24)});
        password.SetBounds(24,201,600,29); password.UseSystemPasswordChar=true; Controls.Add(password);
        Controls.Add(new Label{Text="Confirm password", Bounds=new Rectangle(24,249,600,24)});
        repeat.SetBounds(24,277,600,29); repeat.UseSystemPasswordChar=true; Controls.Add(repeat);
        var ok=new PmcButton{Text=restore?"Restore":"Create", Bounds=new Rectangle(464,333,160,36)};
        ok.Click+=delegate {
            // Checks run in order: a password of at least 12 characters that matches exactly, then
            // a non-blank seed when restoring. Each failure keeps the form open.
            if(password.Text.Length<12 || password.Text!=repeat.Text){ MessageBox.Show(this,"Use matching passwords of at least 12 characters."); return; }
            if(restore && String.IsNullOrWhiteSpace(seed.Text)){ MessageBox.Show(this,"Enter the recovery phrase or hex seed locally."); return; }
            DialogResult=DialogResult.OK; Close();
        }; Controls.Add(ok); AcceptButton=ok; WalletDialogTheme.Apply(this); seed.Parent.Visible=restore;
    }
    /// <summary>
    /// Clears the secret boxes on dispose, so Password and Seed return empty text afterwards.
    /// </summary>
    protected override void Dispose(bool disposing){ if(disposing){ password.Clear();repeat.Clear();seed.Clear();} base.Dispose(disposing);}
}

public sealed class WalletRecoveryDialog : Form
{
    public WalletRecoveryDialog(string phrase)
    {
        Text="Back up your Pearl recovery phrase"; ClientSize=new Size(650,310); FormBorderStyle=FormBorderStyle.FixedDialog; StartPosition=FormStartPosition.CenterParent; Font=PmcTypography.Make(10); MaximizeBox=MinimizeBox=false;
        Controls.Add(new Label{Text="Write this down offline. Anyone with it can spend the wallet. It will not be added to mining logs or uploaded.", Bounds=new Rectangle(24,22,600,55)});
        var words=new TextBox{Text=phrase,UseSystemPasswordChar=true,ReadOnly=true,Bounds=new Rectangle(24,92,600,88),Font=PmcTypography.Make(13)}; Controls.Add(words);
        var check=new PmcToggle{Text="I have safely recorded the recovery phrase.",Bounds=new Rectangle(24,203,600,30)};
        // Continue stays disabled until the toggle is checked, and its DialogResult closes the
        // form with OK.
        var done=new PmcButton{Text="Continue",Enabled=false,Bounds=new Rectangle(464,254,160,36),DialogResult=DialogResult.OK}; check.CheckedChanged+=delegate{done.Enabled=check.Checked;}; Controls.Add(check);
        // Clearing on FormClosed removes the phrase from the box once the dialog ends.
        Controls.Add(done); FormClosed+=delegate{ words.Clear(); }; WalletDialogTheme.Apply(this);
    }
}

public sealed class WalletSendDialog : Form
{
    readonly TextBox password=new TextBox{Tag="HideAll"};
    public string Password{get{return password.Text;}}
    public WalletSendDialog(string address, decimal amount, decimal rate, string network, bool usePin=false)
    {
        Text="Confirm Pearl payment"; ClientSize=new Size(680,370); FormBorderStyle=FormBorderStyle.FixedDialog; StartPosition=FormStartPosition.CenterParent; Font=PmcTypography.Make(10); MaximizeBox=MinimizeBox=false;
        // Amounts show up to eight decimals with no trailing zeros, so 1.50000000 shows as 1.5 and
        // 0.00000001 stays 0.00000001.
        Controls.Add(new Label{Text="Network: "+network+"\n\nSend "+amount.ToString("0.########")+" PRL to:\n"+address+"\n\nFee rate: "+rate.ToString("0.########")+" PRL / kB. The wallet adds the final network fee.\nPayments cannot be reversed.", Bounds=new Rectangle(24,24,630,180)});
        // usePin changes only this label; the same box and Password property carry either value.
        Controls.Add(new Label{Text=usePin ? "App PIN · approve this payment" : "Wallet password · unlocks for this send only", Bounds=new Rectangle(24,222,630,25)});
        password.SetBounds(24,255,630,29); password.UseSystemPasswordChar=true; Controls.Add(password);
        var cancel=new PmcButton{Text="Cancel",Bounds=new Rectangle(304,315,160,35),DialogResult=DialogResult.Cancel};
        var ok=new PmcButton{Text="Send PRL",Bounds=new Rectangle(484,315,170,35)};
        // An empty entry leaves the form open without a message.
        ok.Click+=delegate{ if(password.Text.Length==0) return; DialogResult=DialogResult.OK; Close(); };
        // No AcceptButton is set and focus starts on Cancel, so pressing Enter cancels instead of
        // sending.
        Controls.Add(cancel); Controls.Add(ok); CancelButton=cancel; ActiveControl=cancel; WalletDialogTheme.Apply(this);
    }
    protected override void Dispose(bool disposing){ if(disposing) password.Clear(); base.Dispose(disposing); }
}

public static class WalletDialogTheme
{
    public static void Apply(Form form)
    {
        // Runs the DPI adjustment first, then sets colors, restyles buttons and calls the shared
        // style. Only direct children that are Button instances are restyled, so it must run after
        // the controls are added.
        PmcDpi.Dialog(form);
        form.BackColor=PmcStyle.Paper; form.ForeColor=PmcStyle.Ink;
        foreach(Control child in form.Controls){ var button=child as Button; if(button!=null){ button.FlatStyle=FlatStyle.Flat; button.FlatAppearance.BorderSize=0; button.BackColor=PmcStyle.Green; button.ForeColor=Color.White; button.Font=PmcTypography.Make(10,FontStyle.Bold); } } PmcStyle.Apply(form);
    }
}
