/*
 * Builds the mining-settings page with three tabs (payout address, Kryptex automatic payout, pool
 * connection), the wallet PIN page, and the pool-progress cards on the overview page, and wires
 * their handlers. Payout limits load from Kryptex into payoutAccount, which SavePayoutThreshold
 * needs before it will validate, re-authenticate with the wallet password and apply a new
 * threshold. PIN checks keep a five-minute grace window in pinAccessUntil, shared by
 * RequireAppPin, SetAppPin, RemoveAppPin and LockAppNow. Pool progress is drawn from poolSnapshot
 * into the four metric cards and the payout bar, with refreshes throttled to once per 60 seconds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

public partial class PmcDashboard : Form, IBelterelWindowFrame
{
    private void BuildPayoutHub()
    {
        // Scrolling is turned off so the tab row and panes stay at fixed positions; each pane
        // holds a single card docked at its top.
        Panel page = NewPage("Mining settings"); page.AutoScroll = false; PageText(page,"Payout settings",0,5,800,43,22);
        // The back button returns to whatever page is stored in payoutReturnPage when it is
        // clicked, not to a fixed page.
        Button back = Button("Back to mining",Color.White,Green); payoutBack = back; back.SetBounds(720,5,200,46); back.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        back.Click += delegate{ ShowPage(payoutReturnPage); }; page.Controls.Add(back);
        Panel[] panes = new Panel[3]; string[] labels = {"Payout address","Payout amount","Pool connection"}; Button[] nav = new Button[3];
        // Index is copied into a local so each click handler keeps its own tab number instead of
        // the loop variable's final value. Only the first pane starts visible.
        for(int i=0;i<3;i++){ int index=i; panes[i]=new Panel{Bounds=new Rectangle(0,132,925,430), Visible=i==0, Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right}; page.Controls.Add(panes[i]);
            // A click shows only the matching pane and swaps colours so the active tab is green
            // with white text; opening the payout-amount tab (index 1) also reloads the Kryptex
            // limits.
            nav[i]=Button(labels[i],i==0?Green:Color.White,i==0?Color.White:Green); nav[i].SetBounds(i*310,66,298,48); nav[i].Click += delegate{ for(int j=0;j<3;j++){ panes[j].Visible=j==index; nav[j].BackColor=j==index?Green:Color.White; nav[j].ForeColor=j==index?Color.White:Green; } if(index==1) RefreshPayoutSettings(); }; page.Controls.Add(nav[i]); }
        // Splits the page width, but never less than U(240), into three equal slots with a U(12)
        // gap; for a width of 930 the tabs start at 0, 310 and 620. It is rerun on resize and kept
        // in dpiLayouts to be rerun from there.
        Action navLayout = delegate{ int width=Math.Max(U(240),page.ClientSize.Width); for(int i=0;i<3;i++) nav[i].SetBounds(i*width/3,U(66),width/3-U(12),U(48)); }; page.Resize += delegate{ navLayout(); }; dpiLayouts.Add(navLayout);

        PmcCard address = new PmcCard{Dock=DockStyle.Top,Height=260}; panes[0].Controls.Add(address);
        PageText(address,"Your payout address",24,20,830,32,16); miningAddress.SetBounds(24,72,852,44);
        // The address box is filled from the saved MiningUser setting and shows mask characters
        // instead of the address.
        miningAddress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; miningAddress.Text = S(settings,"MiningUser"); miningAddress.UseSystemPasswordChar=true; miningAddress.Tag="MaskAddress"; address.Controls.Add(miningAddress);
        Button save = Button("Save address",Ink,Color.White); save.SetBounds(24,144,245,48); save.Click += delegate{ SaveSettings(); }; address.Controls.Add(save);
        // settingsMessage is also read by the Save connection handler, which copies its text after
        // saving.
        settingsMessage = PageText(address,"",24,208,830,40,10);

        PmcCard payout = new PmcCard{Dock=DockStyle.Top,Height=428}; panes[1].Controls.Add(payout); PageText(payout,"Automatic payout",24,18,830,34,18);
        PageText(payout,"Pay when rewards reach",24,67,700,26,11); payoutAmount.SetBounds(24,104,280,44); payout.Controls.Add(payoutAmount); PageText(payout,"PRL",320,111,100,30,12);
        Button minus=Button("−",Color.White,Green); minus.SetBounds(440,103,60,46); minus.Click+=DecreasePayoutAmount; payout.Controls.Add(minus);
        Button plus=Button("+",Color.White,Green); plus.SetBounds(512,103,60,46); plus.Click+=IncreasePayoutAmount; payout.Controls.Add(plus);
        payoutLimits=PageText(payout,"Load the current Kryptex limits",24,161,830,26,9); payoutLimits.ForeColor=Muted;
        payoutIpLabel=PageText(payout,"Mining rig public IP",24,203,830,27,10); payoutIp.SetBounds(24,241,852,44); payoutIp.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; payout.Controls.Add(payoutIp);
        // The save button stays disabled until RefreshPayoutSettings has loaded limits
        // successfully.
        payoutApply=Button("Save payout amount",Ink,Color.White); payoutApply.SetBounds(24,306,260,48); payoutApply.Enabled=false; payoutApply.Click+=delegate{ SavePayoutThreshold(); }; payout.Controls.Add(payoutApply);
        Button load=payoutRefresh=Button("Refresh",Color.White,Green); load.SetBounds(300,306,150,48); load.Click+=delegate{ RefreshPayoutSettings(); }; payout.Controls.Add(load);
        Button web=Button("Open Kryptex ↗",Color.White,Green); web.SetBounds(466,306,215,48); web.Click+=delegate{ OpenKryptexSettings(); }; payout.Controls.Add(web);
        payoutFeedback=PageText(payout,"",24,372,852,42,10);

        PmcCard poolCard = new PmcCard{Dock=DockStyle.Top,Height=360}; panes[2].Controls.Add(poolCard); PageText(poolCard,"Mining pool",24,20,830,34,17);
        // The saved PoolUrl is used when present, otherwise the automatic-region Kryptex endpoint.
        // BuildPoolCatalog places its controls for another layout, so the selector and its Pool
        // website button are moved again here and the catalogue note is hidden.
        pool.SetBounds(24,180,852,44); pool.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; pool.Text=S(settings,"PoolUrl"); if(pool.Text=="") pool.Text="stratum+ssl://prl.kryptex.network:8048"; poolCard.Controls.Add(pool); BuildPoolCatalog(poolCard); poolChoice.SetBounds(24,80,620,42); poolChoiceNote.Visible=false; foreach(Control ctl in poolCard.Controls) if(ctl is Button && ctl.Text.StartsWith("Pool website")) ctl.SetBounds(660,80,210,44);
        Label customLabel=PageText(poolCard,"Custom TLS address",24,143,830,27,11);
        Label connectionFeedback=PageText(poolCard,"",24,310,830,35,10);
        // Setup-only presets (empty endpoint, not the custom entry) are refused before
        // SaveSettings runs; otherwise the result message of SaveSettings is mirrored in this
        // card.
        Button saveConnection=Button("Save connection",Ink,Color.White); saveConnection.SetBounds(24,245,260,48); saveConnection.Click+=delegate{ PmcPoolOption selected=poolChoice.SelectedItem as PmcPoolOption; if(selected!=null && selected.Endpoint=="" && selected.Name!="Custom TLS pool"){ connectionFeedback.Text="Finish setup on the pool website first."; return;} SaveSettings(); connectionFeedback.Text=settingsMessage.Text; }; poolCard.Controls.Add(saveConnection);
        // The TLS address box and its label are shown only for the custom entry. This handler is
        // attached after BuildPoolCatalog has already set the first selection, so that selection
        // does not run it; updatePoolFieldVisibility keeps the same visibility rule for later use.
        poolChoice.SelectedIndexChanged+=delegate{ PmcPoolOption selected=poolChoice.SelectedItem as PmcPoolOption; bool custom=selected!=null && selected.Name=="Custom TLS pool"; Frame(pool).Visible=custom; customLabel.Visible=custom; connectionFeedback.Text=selected!=null && selected.Endpoint=="" && !custom ? "Setup required on the pool website" : ""; };
        updatePoolFieldVisibility=delegate{ PmcPoolOption selected=poolChoice.SelectedItem as PmcPoolOption; bool custom=selected!=null && selected.Name=="Custom TLS pool"; Frame(pool).Visible=custom; customLabel.Visible=custom; poolChoiceNote.Visible=false; };
    }
    private bool KryptexConfigured()
    {
        Uri uri;
        // Reads the saved PoolUrl rather than the text box, so an unsaved edit does not count; it
        // needs an absolute URI whose host passes IsKryptexHost.
        return Uri.TryCreate(S(settings,"PoolUrl"), UriKind.Absolute, out uri) && IsKryptexHost(uri.Host);
    }
    private async void RefreshPayoutSettings()
    {
        // Without a valid mainnet payout address nothing is requested; the address box is reset to
        // the current PayoutAddress.
        if(!ValidWatchAddress(PayoutAddress,"mainnet")){ miningAddress.Text=PayoutAddress; payoutLimits.Text="Save your Pearl payout address to load pool limits."; payoutFeedback.Text=""; return; }
        if(!KryptexConfigured()){ payoutLimits.Text="Automatic payout settings are currently available for Kryptex."; payoutFeedback.Text=""; return; }
        // Both buttons are disabled during the request so a second load or a save cannot overlap
        // it.
        payoutRefresh.Enabled=false; payoutApply.Enabled=false; payoutLimits.Text="Loading Kryptex limits…"; payoutFeedback.Text="";
        // Address and host are captured before the await so the result can be checked against the
        // address that is current afterwards.
        string address=PayoutAddress, host=new Uri(S(settings,"PoolUrl")).Host;
        try{ PmcKryptexPayout settings=await KryptexPayoutClient.LoadAsync(address,host);
            // A result that arrives after the form is disposed, or after the payout address has
            // changed, is dropped.
            if(payoutRefresh.IsDisposed || address!=PayoutAddress) return;
            // The limit is written in the current culture with up to eight decimals, the same
            // culture SavePayoutThreshold parses with, so an untouched value reads back unchanged.
            payoutAccount=settings; payoutAmount.Text=settings.Limit.ToString("0.########",System.Globalization.CultureInfo.CurrentCulture); payoutIp.Text=settings.IpAddress;
            payoutLimits.Text="Minimum "+settings.Minimum.ToString("0.########")+" PRL · maximum "+settings.Maximum.ToString("0.########")+" PRL · step "+settings.Step.ToString("0.########")+" PRL";
            payoutApply.Enabled=true;
        }catch(Exception ex){ if(!payoutRefresh.IsDisposed) payoutLimits.Text="Could not load Kryptex settings: "+ex.Message; }
        finally{ if(!payoutRefresh.IsDisposed) payoutRefresh.Enabled=true; }
    }
    private async void SavePayoutThreshold()
    {
        // Saving needs limits from a successful refresh, because minimum, maximum and step come
        // from payoutAccount.
        if(payoutAccount==null || !ValidWatchAddress(PayoutAddress,"mainnet")){ payoutFeedback.Text="Refresh your Kryptex payout limits first."; return; }
        string ip=payoutIp.Text.Trim(); System.Net.IPAddress parsed;
        // Only a parseable IPv4 address is accepted; IPv6 input is rejected.
        if(!System.Net.IPAddress.TryParse(ip,out parsed) || parsed.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork){ payoutFeedback.Text="Enter a valid public IPv4 address."; return; }
        double requested;
        // Only a decimal point is allowed, so signs, thousands separators and surrounding spaces
        // make parsing fail.
        if(!double.TryParse(payoutAmount.Text,System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.CurrentCulture,out requested)){ payoutFeedback.Text="Enter a valid payout amount."; return; }
        // Snaps the amount to the nearest multiple of the pool step; with step 0.1, 1.23 becomes
        // 12.3 steps, rounded to 12, giving 1.2. Math.Round sends exact midpoints to the even
        // step.
        double rounded=Math.Round(requested/payoutAccount.Step)*payoutAccount.Step;
        if(rounded<payoutAccount.Minimum || rounded>payoutAccount.Maximum){ payoutFeedback.Text="The amount must be "+payoutAccount.Minimum.ToString("0.########")+"–"+payoutAccount.Maximum.ToString("0.########")+" PRL."; return; }
        // The stored limit is cut to eight decimals through an invariant-culture string so it
        // compares the way it is displayed.
        double current=double.Parse(payoutAccount.Limit.ToString("0.########",System.Globalization.CultureInfo.InvariantCulture),System.Globalization.CultureInfo.InvariantCulture);
        // If the amount is within 0.000001 of the stored limit and the IP text is identical, no
        // wallet password is requested.
        if(Math.Abs(rounded-current)<=0.000001 && ip==payoutAccount.IpAddress){ payoutFeedback.Text="These settings are already saved."; return; }
        // The password is asked for only after every local check has passed; cancelling leaves the
        // pool settings unchanged.
        string secret=RequireWalletPassword("Kryptex uses an authenticated GetTask request to change settings.");
        if(secret==null){ payoutFeedback.Text="Payout settings were not changed."; return; }
        string address=PayoutAddress; payoutRefresh.Enabled=false; payoutApply.Enabled=false; payoutFeedback.Text="Refreshing task authentication…";
        // A fresh token is obtained first and replaces payoutAccount, and the apply call uses that
        // token, so these two awaits must stay in this order.
        try{ PmcKryptexPayout refreshed=await KryptexPayoutClient.RefreshAsync(address,S(settings,"PoolUrl"),null,secret,payoutAccount);
            if(payoutRefresh.IsDisposed) return; payoutAccount=refreshed; payoutFeedback.Text="Applying bounded payout settings…";
            await KryptexPayoutClient.ApplyAsync(address,refreshed.Token,rounded,ip,null);
            // After a successful save the limits are reloaded so the fields show what the pool now
            // holds.
            if(payoutRefresh.IsDisposed) return; payoutFeedback.Text="Payout settings saved."; RefreshPayoutSettings();
        }catch(Exception ex){ if(!payoutRefresh.IsDisposed) payoutFeedback.Text="Could not save payout amount: "+ex.Message; }
        finally{ if(!payoutRefresh.IsDisposed){ payoutRefresh.Enabled=true; payoutApply.Enabled=true; } }
    }
    private void OpenKryptexSettings()
    {
        if(!ValidWatchAddress(PayoutAddress,"mainnet")){ payoutFeedback.Text="Save a valid payout address first."; return; }
        // The address is escaped as one path segment of the settings URL.
        OpenLink("https://pool.kryptex.com/prl/miner/settings/"+Uri.EscapeDataString(PayoutAddress));
    }

    private void BuildAppAccess()
    {
        // PIN data is stored under PearlMiningControl\Access in the user's local application data
        // folder.
        appPin = new PmcPinService(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PearlMiningControl","Access"));
        Panel page=NewPage("App lock");
        PageText(page,"Wallet privacy",0,8,680,42,20);
        pinCard=new PmcCard{Bounds=new Rectangle(0,84,925,200),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right}; page.Controls.Add(pinCard);
        PageText(pinCard,"Wallet PIN",24,22,830,38,18);
        pinStatus=PageText(pinCard,"",24,70,830,30,11);
        pinSetupAction=WalletButton(pinCard,"Set PIN",24,126,250,delegate{SetAppPin();}); pinSetupAction.Height=48;
        pinRemoveAction=WalletButton(pinCard,"Remove PIN",290,126,250,delegate{RemoveAppPin();}); pinRemoveAction.Height=48; pinRemoveAction.BackColor=Color.White; pinRemoveAction.ForeColor=Green;
        // Forgetting the wallet session always asks for the PIN, even inside the grace window.
        pinForgetAction=WalletButton(pinCard,"Forget wallet session",556,126,320,delegate{ if(RequireAppPin(true)){ appPin.ClearSession(); UpdatePinStatus(); }}); pinForgetAction.Height=48; pinForgetAction.BackColor=Color.White; pinForgetAction.ForeColor=Green;
        pinRecoveryAction=WalletButton(pinCard,"Reset wallet & PIN",24,202,300,delegate{ ResetForgottenWallet(); }); pinRecoveryAction.Height=48; pinRecoveryAction.BackColor=Color.White; pinRecoveryAction.ForeColor=Green;
        UpdatePinStatus();
    }
    private void UpdatePinStatus()
    {
        if(appPin==null) return; bool enabled=appPin.Enabled;
        pinStatus.Text=enabled ? "PIN enabled" : "No PIN set";
        // The buttons and the recovery action only show when a PIN exists, and the card grows from
        // U(200) to U(276) to make room for the recovery button below the others; the
        // forget-session button also needs an active wallet session.
        if(pinSetupAction==null) return; pinSetupAction.Text=enabled ? "Change PIN" : "Set PIN"; pinRemoveAction.Visible=pinRecoveryAction.Visible=enabled; pinForgetAction.Visible=enabled && appPin.HasWalletSession; pinCard.Height=enabled ? U(276) : U(200); if(walletForgotPin!=null) walletForgotPin.Visible=enabled;
    }
    private bool RequireAppPin(bool always=false)
    {
        // With no PIN set, a privacy lock still blocks access and shows the lock view.
        if(appPin==null || !appPin.Enabled)
        {
            if(WalletPrivacyLocked){ ShowWalletPrivacyLock(); return false; }
        }
        if(appPin==null || !appPin.Enabled) return true;
        // A PIN entered within the last five minutes lets routine checks pass without a prompt;
        // always=true ignores this window.
        if(!always && DateTime.UtcNow<pinAccessUntil) return true;
        // Outside the window, a routine check while the privacy lock is active shows the lock view
        // instead of a prompt.
        if(!always && WalletPrivacyLocked){ ShowWalletPrivacyLock(); return false; }
        // The dialog accepts a PIN only when appPin.Verify returns true for it.
        using(PmcAccessDialog prompt=new PmcAccessDialog("Unlock Belterel","Enter your app PIN. Wallet passwords and recovery information remain separate.",false,delegate(string pin){ return appPin.Verify(pin); })){
            if(prompt.ShowDialog(this)!=DialogResult.OK) return false;
        }
        // A successful unlock opens a new five-minute window and refreshes the button states.
        pinAccessUntil=DateTime.UtcNow.AddMinutes(5); UpdatePinStatus(); return true;
    }
    private void UnlockApp()
    {
        ShowPage("Wallet");
    }
    private void LockAppNow()
    {
        // Locking is refused when no PIN exists, so the lock view cannot appear without a way to
        // unlock it.
        if(!appPin.Enabled){ pinStatus.Text="Set a wallet PIN first to enable wallet privacy locking."; return; }
        // Setting the window to MinValue makes the next routine check prompt again.
        pinAccessUntil=DateTime.MinValue; UpdatePinStatus(); ShowWalletPrivacyLock();
    }
    private void SetAppPin()
    {
        // Changing an existing PIN first requires the current one; a first PIN needs no check.
        if(appPin.Enabled && !RequireAppPin(true)) return;
        // The delegate stores whatever PIN the dialog passes in and always reports success.
        using(PmcAccessDialog prompt=new PmcAccessDialog("Set app PIN","Choose a PIN of 6–12 digits. You will enter it locally; it is never sent to a service.",true,delegate(string pin){ appPin.Set(pin); return true; })){
            if(prompt.ShowDialog(this)==DialogResult.OK){ pinAccessUntil=DateTime.UtcNow.AddMinutes(5); UpdatePinStatus(); }
        }
    }
    private void RemoveAppPin()
    {
        // Removing requires a fresh PIN entry, then clears the grace window.
        if(!appPin.Enabled) return; if(!RequireAppPin(true)) return; appPin.Remove(); pinAccessUntil=DateTime.MinValue; UpdatePinStatus();
    }
    private void CheckPinExpiry()
    {
        // The lock view is shown only when the wallet page is visible, no wallet operation is
        // running and the wallet selector is hidden.
        if(WalletPrivacyLocked && !walletBusy && pages["Wallet"].Visible && (walletSelector==null || !walletSelector.Visible)) ShowWalletPrivacyLock();
    }
    private string RequireWalletPassword(string reason)
    {
        string secret=null;
        // The password is checked by unlocking the local wallet for one second and locking it
        // again at once; a failure from the relock is ignored.
        using(PmcAccessDialog prompt=new PmcAccessDialog("Wallet password required",reason,false,delegate(string password){
            LocalWallet().Call("walletpassphrase",password,1);
            try{ LocalWallet().Call("walletlock"); }catch{}
            // The password is kept only after the unlock call has returned, and it is returned
            // only when the dialog ends with OK.
            secret=password; return true;
        })){ return prompt.ShowDialog(this)==DialogResult.OK ? secret : null; }
    }

    private void BuildPoolProgress(Panel page)
    {
        // Controls at or below y=288 are moved down to make room for the pool section, by 530 when
        // an electricity price is set and by 310 otherwise; their first Top values are kept in
        // costChartPositions.
        foreach(Control child in page.Controls) if(child.Top>=288){ costChartPositions[child]=child.Top; child.Top+= settings.ContainsKey("ElectricityPerKwh") ? 530 : 310; }
        poolHeading=PageText(page,"Your Kryptex pool",0,295,610,34,16);
        poolHeading.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        Button changePoolPanel=Button("Change pool",Color.White,Green); changePoolPanel.SetBounds(625,291,155,36); changePoolPanel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Opens mining settings scrolled to the top with the pool selector focused.
        changePoolPanel.Click+=delegate{ ShowPage("Mining settings"); pages["Mining settings"].AutoScrollPosition=new Point(0,0); poolChoice.Focus(); }; page.Controls.Add(changePoolPanel);
        Button refresh=Button("Refresh pool",Color.White,Green); refresh.SetBounds(790,291,142,36); refresh.Anchor = AnchorStyles.Top | AnchorStyles.Right; refresh.Click+=delegate{ RequestPoolProgress(); }; page.Controls.Add(refresh);
        poolStatus=PageText(page,"Pool-reported progress · refreshes every 60 seconds while Mining is open",0,338,930,30,9); poolStatus.ForeColor=Muted;
        // Four equal 25% columns hold the reward, pending, hashrate and paid cards.
        TableLayoutPanel grid=new TableLayoutPanel{Bounds=new Rectangle(0,378,943,128),ColumnCount=4,RowCount=1,Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right}; for(int i=0;i<4;i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));
        string[] titles={"CONFIRMED REWARDS","AWAITING CONFIRMATION","POOL HASHRATE · 30 MIN","TOTAL PAID"};
        // Docking runs from the last control in the collection, so adding note, value, title
        // stacks the title above the value with the note at the bottom.
        for(int i=0;i<4;i++){ PmcCard card= new PmcCard{Dock=DockStyle.Fill,Margin=new Padding(0,0,10,0),Padding=new Padding(16,10,13,10)}; Label title=Label(titles[i],8,Muted); title.Dock=DockStyle.Top; title.Height=22; Label value=Label("—",20,Ink);
            value.Font=PmcTypography.Make(20,FontStyle.Bold);
            value.Dock=DockStyle.Top; value.Height=38;
            // The value font is refitted whenever its text or size changes, so long amounts stay
            // inside the card.
            value.TextChanged+=delegate(object sender,EventArgs e){FitMetricLabel((Label)sender);};
            value.SizeChanged+=delegate(object sender,EventArgs e){FitMetricLabel((Label)sender);};
            Label note=Label("Not loaded",8,Muted);note.Dock=DockStyle.Bottom;note.Height=38;
            card.Controls.AddRange(new Control[]{note,value,title}); poolValues[i]=value; poolNotes[i]=note; grid.Controls.Add(card,i,0); }
        page.Controls.Add(grid);
        poolSummary=PageText(page,"Mining rewards stay at the pool until paid. These are separate from your on-chain wallet balance.",0,521,930,40,9); poolSummary.ForeColor=Muted;
        payoutProgress=new PmcProgressBar{Bounds=new Rectangle(0,575,930,10),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right}; page.Controls.Add(payoutProgress);
        poolStatus.Anchor=poolSummary.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        // BuildCostCards runs after the pool controls exist and after the earlier controls have
        // been moved.
        poolClient=new PmcPoolClient(null);
        BuildCostCards(page);
    }
    private void RefreshPoolTimer()
    {
        // Market and pool data are requested only while the Overview page is visible and at least
        // 60 seconds after the last request.
        if(marketClient!=null && pages["Overview"].Visible && (DateTime.UtcNow-lastMarketTick).TotalSeconds>=60) RequestMarketPrice(false);
        if(poolClient!=null && pages["Overview"].Visible && (DateTime.UtcNow-lastPoolTick).TotalSeconds>=60) RequestPoolProgress();
    }
    private void ClearPoolProgress()
    {
        // Restores the same placeholders the cards get when they are built.
        foreach(Label value in poolValues) if(value!=null) value.Text="—";
        foreach(Label note in poolNotes) if(note!=null) note.Text="Not loaded";
        if(payoutProgress!=null){ payoutProgress.Percent=0; payoutProgress.Invalidate(); }
    }

    private void RenderPoolProgress()
    {
        // Nothing is drawn until a snapshot exists.
        PmcPoolSnapshot s=poolSnapshot; if(s==null)return;
        poolValues[0].Text=F(s.Confirmed,"0.0000")+" PRL"; poolValues[1].Text=F(s.Unconfirmed,"0.0000")+" PRL"; poolValues[2].Text=F(s.Hashrate30m,"0.0")+" TH/s"; poolValues[3].Text=F(s.Paid,"0.0000")+" PRL";
        poolNotes[0].Text=FiatEstimate(s.Confirmed);poolNotes[1].Text=FiatEstimate(s.Unconfirmed);poolNotes[3].Text=FiatEstimate(s.Paid);
        // An UpdatedUtc of DateTime.MinValue means there is no worker data, and a fixed message is
        // shown instead of counts.
        if(poolNotes[2]!=null)poolNotes[2].Text=s.UpdatedUtc==DateTime.MinValue?"Workers unavailable":s.Online+" online / "+s.Workers+" wallet workers";
        poolSummary.Text="Pool rewards · week "+F(s.Week,"0.0000")+" PRL · month "+F(s.Month,"0.0000")+" PRL. Pool balances are separate from on-chain funds.";
        // An error text in the snapshot replaces the update time.
        poolStatus.Text=s.Error ?? "Updated "+s.UpdatedUtc.ToLocalTime().ToString("HH:mm")+" · Kryptex";
        // With no reached percentage the payout bar is drawn empty.
        payoutProgress.Percent=s.ReachedPercent==null ? 0 : (double)s.ReachedPercent.Value; payoutProgress.Invalidate();
    }
    private void BuildPoolCatalog(Panel page)
    {
        poolChoice.SetBounds(0,304,650,38);poolChoice.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        poolChoice.Items.AddRange(new object[]{
            new PmcPoolOption("Custom TLS pool","","","Enter a published TLS endpoint. Confirm KRig compatibility with the pool operator."),
            new PmcPoolOption("Kryptex · automatic region","stratum+ssl://prl.kryptex.network:8048","https://pool.kryptex.com/prl","Existing integration · live wallet progress supported. KRig developer fee 0%; pool fees separate."),
            new PmcPoolOption("Kryptex · Europe","stratum+ssl://prl-eu.kryptex.network:8048","https://pool.kryptex.com/prl","TLS preset · live Kryptex wallet progress supported."),
            new PmcPoolOption("Kryptex · USA","stratum+ssl://prl-us.kryptex.network:8048","https://pool.kryptex.com/prl","TLS preset · live Kryptex wallet progress supported."),
            new PmcPoolOption("Suprnova · Europe · TLS preset","stratum+ssl://prl.suprnova.cc:3374","https://prl.suprnova.cc/StartMining.html","Published standard-stratum endpoint; public TLS certificate verified. KRig accepted shares not tested here. KRig charges 3% developer fee outside Kryptex; pool fees separate."),
            new PmcPoolOption("LuckyPool · setup information","","https://pearl.luckypool.io/how-to-mine","GPU port 3360 presented a self-signed TLS certificate in our check. KRig compatibility is not verified; certificate checks are preserved. Current endpoint stays unchanged."),
            new PmcPoolOption("HeroMiners · setup information","","https://pearl.herominers.com/","TLS is advertised, but de.pearl.herominers.com:1200 failed our TLS handshake. A KRig-compatible TLS endpoint remains unverified. Current endpoint stays unchanged."),
            new PmcPoolOption("PearlHash · setup information","","https://pearlhash.xyz/","Advertised port 9443 failed our TLS handshake; recommended miner also uses a different protocol. KRig compatibility unverified; endpoint stays unchanged."),
            new PmcPoolOption("Pearl Fortune · setup information","","https://pearlfortune.org/","Operator explicitly says KRig compatibility has not been verified. Current endpoint stays unchanged."),
            new PmcPoolOption("F2Pool · account setup required","","https://www.f2pool.com/coin/pearl","Requires pool-account configuration rather than this wallet-address login. Not selectable as a working preset in this build.") });
        // Walks backwards so removals do not shift entries not yet checked, and stops before index
        // 0 so the custom entry stays despite its empty endpoint. Every other entry without an
        // endpoint is removed, leaving the custom entry and the four presets with endpoints.
        for(int index=poolChoice.Items.Count-1;index>0;index--) if(string.IsNullOrEmpty(((PmcPoolOption)poolChoice.Items[index]).Endpoint)) poolChoice.Items.RemoveAt(index);
        page.Controls.Add(poolChoice);
        // The website button does nothing for an entry with no website, such as the custom pool.
        Button open=Button("Pool website ↗",Color.White,Green);open.SetBounds(670,304,230,38);open.Anchor=AnchorStyles.Top|AnchorStyles.Right;open.Click+=delegate{ PmcPoolOption selected=poolChoice.SelectedItem as PmcPoolOption; if(selected!=null && selected.Website!="") OpenLink(selected.Website); };page.Controls.Add(open);
        poolChoiceNote=PageText(page,"",0,356,900,88,10);poolChoiceNote.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        // Choosing a preset copies its endpoint into the pool box; the custom entry leaves the box
        // as it is.
        poolChoice.SelectedIndexChanged+=delegate{ PmcPoolOption selected=poolChoice.SelectedItem as PmcPoolOption; if(selected==null)return; poolChoiceNote.Text=selected.Note+"\nOnly Kryptex currently has in-app pool balance/worker data. Selecting a preset does not start mining."; if(selected.Endpoint!="")pool.Text=selected.Endpoint; };
        int match=0;
        // The last entry whose endpoint equals the current pool text is selected, and index 0
        // (custom) when none match. For example prl-eu.kryptex.network:8048 selects the Europe
        // preset.
        for(int index=0;index<poolChoice.Items.Count;index++) if(((PmcPoolOption)poolChoice.Items[index]).Endpoint==pool.Text) match=index;
        poolChoice.SelectedIndex=match;
    }
    /// <summary>
    /// The host must be prl.kryptex.network or one of the listed regional prl- hosts, matched in
    /// full and ignoring case; a null host is treated as empty and never matches.
    /// </summary>
    private static bool IsKryptexHost(string host){ return string.Equals(host,"prl.kryptex.network",StringComparison.OrdinalIgnoreCase) || System.Text.RegularExpressions.Regex.IsMatch(host??"","^prl-(eu|us|br|sg|hk|ru|ae)\\.kryptex\\.network$",System.Text.RegularExpressions.RegexOptions.IgnoreCase); }
    /// <summary>
    /// Delete buttons are enabled only while more than one profile exists, so the last profile
    /// cannot be deleted.
    /// </summary>
    private void UpdateProfileDeleteButtons(){ foreach(Button button in profileDeleteButtons) button.Enabled=profileStore!=null && profileStore.Profiles.Count>1; }
}
