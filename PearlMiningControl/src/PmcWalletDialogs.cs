using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Enter presses Open wallet and Escape presses Cancel.
/// </summary>
public sealed class WalletOpenDialog : Form
{
    readonly TextBox password=new TextBox{Tag="HideAll"};
    public string Password{get{return password.Text;}}
    public WalletOpenDialog(string walletName)
    {
        Text="Open "+walletName; ClientSize=new Size(520,210); FormBorderStyle=FormBorderStyle.FixedDialog; StartPosition=FormStartPosition.CenterParent; Font=PmcTypography.Make(10); MaximizeBox=MinimizeBox=false;
        Controls.Add(new Label{Text="Wallet password for "+walletName, Bounds=new Rectangle(24,24,470,25)});
        password.SetBounds(24,60,470,29); password.UseSystemPasswordChar=true; Controls.Add(password);
        var cancel=new PmcButton{Text="Cancel",Bounds=new Rectangle(154,150,160,38),DialogResult=DialogResult.Cancel};
        var ok=new PmcButton{Text="Open wallet",Bounds=new Rectangle(334,150,160,38)};
        // An empty password leaves the dialog open.
        ok.Click+=delegate{ if(password.Text.Length==0) return; DialogResult=DialogResult.OK; Close(); };
        Controls.Add(cancel); Controls.Add(ok); AcceptButton=ok; CancelButton=cancel; WalletDialogTheme.Apply(this);
        Shown+=delegate{ password.Focus(); };
    }
    /// <summary>
    /// The password is wiped on dispose, so read Password before disposing.
    /// </summary>
    protected override void Dispose(bool disposing){ if(disposing) password.Clear(); base.Dispose(disposing); }
}

public sealed class SendConfirmationDialog : Form
{
    public SendConfirmationDialog(string wallet, decimal amount, string to, decimal fee, decimal reward)
    {
        Text="Confirm Pearl payment"; ClientSize=new Size(680,300); FormBorderStyle=FormBorderStyle.FixedDialog; StartPosition=FormStartPosition.CenterParent; Font=PmcTypography.Make(10); MaximizeBox=MinimizeBox=false;
        // Amounts show up to 8 decimals without trailing zeros, so 1.50000000 prints as 1.5, using
        // the current culture's separator. The reward line appears only when the reward is above
        // zero.
        Controls.Add(new Label{Text="From: "+wallet+"\n\nSend "+amount.ToString("0.########")+" PRL to:\n"+to+"\n\nFee rate: "+fee.ToString("0.########")+" PRL / kB. The wallet adds the final network fee."+(reward>0?"\nEstimated mining reward: "+reward.ToString("0.########")+" PRL.":"")+"\nPayments cannot be reversed.", Bounds=new Rectangle(24,24,630,200)});
        var cancel=new PmcButton{Text="Cancel",Bounds=new Rectangle(304,240,160,38),DialogResult=DialogResult.Cancel};
        var ok=new PmcButton{Text="Send PRL",Bounds=new Rectangle(484,240,170,38),DialogResult=DialogResult.OK};
        // Cancel starts focused and there is no AcceptButton, so pressing Enter straight away
        // cancels rather than sends.
        Controls.Add(cancel); Controls.Add(ok); CancelButton=cancel; ActiveControl=cancel; WalletDialogTheme.Apply(this);
    }
}

public sealed class PmcWalletResetDialog : Form
{
    public PmcWalletResetDialog()
    {
        Text="Reset wallet and PIN"; ClientSize=new Size(600,290); FormBorderStyle=FormBorderStyle.FixedDialog; StartPosition=FormStartPosition.CenterParent; Font=PmcTypography.Make(10); MaximizeBox=MinimizeBox=false;
        Controls.Add(new Label{Text="This deletes the local wallet files of the selected wallet and your app PIN.\n\nYou can only get the funds back with the wallet's recovery phrase or a backup and its password.", Bounds=new Rectangle(24,24,550,110)});
        var check=new PmcToggle{Text="I have my recovery phrase or a backup.",Bounds=new Rectangle(24,150,550,30)}; Controls.Add(check);
        var cancel=new PmcButton{Text="Cancel",Bounds=new Rectangle(214,230,160,38),DialogResult=DialogResult.Cancel};
        // Reset stays disabled until the user ticks the toggle.
        var reset=new PmcButton{Text="Reset",Enabled=false,Bounds=new Rectangle(394,230,180,38),DialogResult=DialogResult.OK};
        check.CheckedChanged+=delegate{ reset.Enabled=check.Checked; };
        Controls.Add(cancel); Controls.Add(reset); CancelButton=cancel; ActiveControl=cancel; WalletDialogTheme.Apply(this);
    }
}

public sealed class PmcBugDialog : Form
{
    readonly TextBox description=new TextBox{Multiline=true,ScrollBars=ScrollBars.Vertical}, errors=new TextBox{Multiline=true,ScrollBars=ScrollBars.Vertical}, email=new TextBox();
    readonly CheckBox attach=new PmcToggle{Text="Attach a screenshot (text fields are hidden)",Checked=true};
    readonly Label feedback=new Label{ForeColor=Color.FromArgb(170,60,45)};
    public PmcBugDialog(byte[] screenshot, Func<byte[],string> transport)
    {
        Text="Report a bug"; ClientSize=new Size(640,560); FormBorderStyle=FormBorderStyle.FixedDialog; StartPosition=FormStartPosition.CenterParent; Font=PmcTypography.Make(10); MaximizeBox=MinimizeBox=false;
        Controls.Add(new Label{Text="What happened?",Bounds=new Rectangle(24,20,590,24)}); description.SetBounds(24,48,590,110); Controls.Add(description);
        Controls.Add(new Label{Text="Error messages (optional)",Bounds=new Rectangle(24,170,590,24)}); errors.SetBounds(24,198,590,80); Controls.Add(errors);
        Controls.Add(new Label{Text="Email for a reply (optional)",Bounds=new Rectangle(24,290,590,24)}); email.SetBounds(24,318,590,29); Controls.Add(email);
        // With no screenshot the toggle is unchecked and locked, so a null screenshot is never
        // attached.
        attach.SetBounds(24,368,590,30); attach.Enabled=screenshot!=null; attach.Checked=screenshot!=null; Controls.Add(attach);
        feedback.SetBounds(24,410,590,60); Controls.Add(feedback);
        var cancel=new PmcButton{Text="Close",Bounds=new Rectangle(274,498,160,38),DialogResult=DialogResult.Cancel};
        var send=new PmcButton{Text="Send report",Bounds=new Rectangle(454,498,160,38)};
        send.Click+=async delegate{
            var report=new PmcBugReport{WhatHappened=description.Text,Errors=errors.Text,ReplyEmail=email.Text.Trim()};
            if(attach.Checked) report.Attachments.Add(new PmcBugAttachment{Name="screenshot.png",ContentType="image/png",Data=screenshot});
            send.Enabled=false; feedback.ForeColor=PmcStyle.Muted; feedback.Text="Sending…";
            // Sending runs off the UI thread. The button comes back only after a failure, so a
            // received report can't be sent twice from this dialog.
            try{ string id=await System.Threading.Tasks.Task.Run(delegate{ return new PmcBugClient(transport).Send(report); }); feedback.ForeColor=PmcStyle.Green; feedback.Text="Thank you. Report "+id+" was received."; }
            catch(Exception error){ feedback.ForeColor=Color.FromArgb(170,60,45); feedback.Text=error.Message; send.Enabled=true; }
        };
        Controls.Add(cancel); Controls.Add(send); CancelButton=cancel; WalletDialogTheme.Apply(this);
    }
}
