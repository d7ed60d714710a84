/*
 * Reorganises the dashboard pages into compact tabbed sections, hides explanatory text, runs
 * first-time onboarding and drives the wallet unlock card. SimplifyMenus sorts the controls of the
 * power-profile and game-priority pages into groups by their vertical position. It passes each set
 * of groups to SectionMenu, which builds a body panel, one pane per group and a row of tab
 * buttons, and registers a layout delegate that runs on resize and through dpiLayouts.
 * MinimalChrome hides routine status labels through TextChanged filters. EnableFirstRun opens the
 * welcome dialog until onboarding is saved, and ChooseUnlock, ArrangeUnlockCard and
 * UnlockWalletScreen share the passwordUnlock and unlockBusy flags to switch between PIN and
 * password unlock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

public partial class PmcDashboard : Form, IBelterelWindowFrame {
    /// <summary>
    /// Each group's controls move into their own pane and are shifted up so the group's topmost
    /// control sits at y=0 while Left is kept; a group with tops 422 and 500 ends up at 0 and 78.
    /// Only the first pane starts visible. navTop and bodyTop are unscaled and pass through U in
    /// the layout, while reserve only affects the first body height.
    /// </summary>
    private void SectionMenu(Panel page,string[] titles,List<Control>[] groups,int navTop,int bodyTop,int reserve){
        // All sections share one centered viewport; content sizes explicitly instead of relying on AutoScroll.
        page.AutoScrollMinSize=Size.Empty;
        page.AutoScroll=false;
        // Initial body bounds keep a 700x300 minimum; with a 900x700 client, bodyTop 150 and
        // reserve 120 this gives (0,150,892,430). The layout delegate replaces these bounds
        // straight after.
        Panel body=new Panel{Bounds=new Rectangle(0,bodyTop,Math.Max(700,page.ClientSize.Width-8),Math.Max(300,page.ClientSize.Height-bodyTop-reserve)),
            Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right};
        page.Controls.Add(body);
        Panel[] panes=new Panel[groups.Length];Button[] buttons=new Button[groups.Length];
        // Panes leave Fill docking and take the body's client rectangle as explicit bounds;
        // PerformLayout runs first so that rectangle reflects the body's current size.
        Action sizePanes=delegate{
            body.PerformLayout();
            foreach(Panel pane in panes)if(pane!=null){
                pane.Dock=DockStyle.None;
                pane.Anchor=AnchorStyles.Top|AnchorStyles.Left;
                pane.Bounds=body.ClientRectangle;
            }
        };
        for(int i=0;i<groups.Length;i++){
            // A for-loop variable is shared across iterations, so the Click handler captures this
            // copy; using i would make every button select the last pane.
            int index=i;
            Panel pane=new Panel{Dock=DockStyle.Fill,Visible=i==0};panes[i]=pane;body.Controls.Add(pane);
            // An empty group leaves top at int.MaxValue, so it is reset to 0 to avoid an
            // overflowing subtraction below.
            int top=int.MaxValue;foreach(Control c in groups[i])top=Math.Min(top,c.Top);if(top==int.MaxValue)top=0;
            foreach(Control c in groups[i]){
                int left=c.Left,localTop=c.Top-top;pane.Controls.Add(c);c.Location=new Point(left,localTop);
                // Cards and controls wider than 800 are stretched to the body width minus 12,
                // never below 680, and anchored right so they follow resizes.
                if(c is PmcCard||c.Width>800){c.Width=Math.Max(680,body.Width-12);c.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;}
            }
            // The selected tab is green with white text and the rest are inverted. Clicking shows
            // only the matching pane, restyles every button, then resizes the panes and calls
            // RefreshSymmetry.
            buttons[i]=Button(titles[i],i==0?Green:Color.White,i==0?Color.White:Green);buttons[i].Height=46;buttons[i].Click+=delegate{
                for(int j=0;j<panes.Length;j++){panes[j].Visible=j==index;buttons[j].BackColor=j==index?Green:Color.White;buttons[j].ForeColor=j==index?Color.White:Green;}
                sizePanes();
                RefreshSymmetry();
            };
            page.Controls.Add(buttons[i]);
        }
        // Only the power-profiles page registers its page, body and every pane child in
        // symmetryManaged.
        bool powerPage=page==pages["Power profiles"];
        if(powerPage){
            symmetryManaged.Add(page);symmetryManaged.Add(body);
            foreach(Panel pane in panes)foreach(Control child in pane.Controls)symmetryManaged.Add(child);
        }
        Action layout=delegate{
            // The power page is capped at U(925) and centred. With a client width of 1200 and a
            // scale of 1, width is 925 and x is 137; other pages use the full width with x=0.
            int pageWidth=powerPage?U(925):page.ClientSize.Width;
            int width=Math.Min(pageWidth,page.ClientSize.Width);
            int x=(page.ClientSize.Width-width)/2;
            body.Anchor=AnchorStyles.Top|AnchorStyles.Left;
            // Body height subtracts bodyTop+70, not reserve, and never drops below U(80).
            body.SetBounds(x,U(bodyTop),width,Math.Max(U(80),page.ClientSize.Height-U(bodyTop+70)));
            sizePanes();
            if(powerPage){
                foreach(Panel pane in panes)if(pane!=null)foreach(Control c in pane.Controls){
                    c.Anchor=AnchorStyles.Top|AnchorStyles.Left;
                    // On the power page every control in a pane is placed at the pane top, spans
                    // the width less U(12) margins, and is at most U(240) tall.
                    c.SetBounds(U(6),0,Math.Max(U(100),width-U(12)),Math.Min(U(240),body.Height));
                }
                LayoutPowerContent();
                LayoutPowerHeader(page);
            }
            else CenterTree(body);
            for(int i=0;i<buttons.Length;i++){
                buttons[i].Anchor=AnchorStyles.Top|AnchorStyles.Left;
                // Tabs split the width evenly using integer maths: for width 925 and three tabs
                // the slots start at 0, 308 and 616, and each button is 308-U(12) wide with a U(6)
                // inset.
                buttons[i].SetBounds(x+i*width/buttons.Length+U(6),U(navTop),width/buttons.Length-U(12),U(40));
            }
        };
        // The same delegate is kept per page in sectionLayouts, runs on resize and DPI changes,
        // and runs once now.
        sectionLayouts[page]=layout;
        page.Resize+=delegate{layout();};dpiLayouts.Add(layout);layout();
    }
    /// <summary>
    /// Pins the action button U(58) above the page bottom and the cleared feedback label U(110)
    /// above it. The label spans the page width less U(20), with a minimum of U(700).
    /// </summary>
    private void FitFooter(Panel page,Control action,Label feedback){
        action.Anchor=AnchorStyles.Bottom|AnchorStyles.Left;feedback.Anchor=AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
        feedback.Text="";feedback.Height=40;feedback.BringToFront();
        Action layout=delegate{action.Top=page.ClientSize.Height-U(58);action.Height=U(46);feedback.SetBounds(0,page.ClientSize.Height-U(110),Math.Max(U(700),page.ClientSize.Width-U(20)),U(40));};
        page.Resize+=delegate{layout();};dpiLayouts.Add(layout);layout();
    }
    private void SimplifyMenus(){
        // Labels in this set are exempt from HideExplanations.
        HashSet<Control> visible=new HashSet<Control>{settingsMessage,pricingFeedback,profileMessage,gameMessage,pinStatus,walletMessage,sendResult,feeEstimateCaption,spendableCaption,marketSettingsStatus,payoutFeedback,payoutLimits,payoutIpLabel};
        foreach(Panel page in pages.Values){HideExplanations(page,visible);
            // Wide labels at the top-left of a page are narrowed to 680.
            foreach(Control child in page.Controls)if(child is Label && child.Top<50 && child.Left==0 && child.Width>700)child.Width=680;
        }
        poolChoiceNote.Visible=false;overviewHint.Visible=false;simpleTips.RemoveAll();
        BuildDetailsMenu();
        foreach(Control child in pages["Overview"].Controls)
            if(child is Label && child.Text=="Pool rewards are separate from your wallet balance.")child.Visible=false;
        moreDetailsButton.Text="More details →";
        Panel power=pages["Power profiles"];
        // Power cards are bucketed by Top: below 200, below 400, below 700, and the rest. The
        // first bucket is hidden and the other three become the Power, Display and Protection
        // tabs.
        List<Control>[] moreGroups=new List<Control>[4];for(int i=0;i<4;i++)moreGroups[i]=new List<Control>();
        Button applyProfile=null;
        foreach(Control c in Children(power)){
            if(c is PmcCard){int g=c.Top<200?0:c.Top<400?1:c.Top<700?2:3;moreGroups[g].Add(c);}
            // A button below y=1000 becomes the footer action, and the last one found wins. Other
            // "Apply changes" buttons are hidden.
            if(c is Button && c.Top>1000)applyProfile=(Button)c;else if(c is Button && c.Text=="Apply changes")c.Visible=false;
        }
        foreach(Control c in moreGroups[0])c.Visible=false;
        SectionMenu(power,new[]{"Power","Display","Protection"},new[]{moreGroups[1],moreGroups[2],moreGroups[3]},104,150,120);
        AddRenameProfile(power,profileSlot);AddProfileControls(power,profileSlot);if(applyProfile!=null)FitFooter(power,applyProfile,profileMessage);
        Panel games=pages["Game priority"];List<Control>[] gameGroups=new List<Control>[4];for(int i=0;i<4;i++)gameGroups[i]=new List<Control>();
        Button applyGame=null;
        // Game controls are grouped by Top bands 176–422, 422–685, 685–881 and 881–1160. Controls
        // above 176 stay on the page, gameMessage stays out of the groups, and a button at 1160 or
        // lower becomes the footer action.
        foreach(Control c in Children(games)){
            if(c==gameMessage)continue;
            if(c is Button && c.Top>=1160)applyGame=(Button)c;
            else if(c.Top>=176 && c.Top<422)gameGroups[0].Add(c);else if(c.Top>=422 && c.Top<685)gameGroups[1].Add(c);else if(c.Top>=685 && c.Top<881)gameGroups[2].Add(c);else if(c.Top>=881 && c.Top<1160)gameGroups[3].Add(c);
        }
        AddRenameProfile(games,gameProfileSlot);AddProfileControls(games,gameProfileSlot);SectionMenu(games,new[]{"Launchers","App rules","Libraries","Scan"},gameGroups,118,180,120);if(applyGame!=null)FitFooter(games,applyGame,gameMessage);
        Panel prices=pages["Prices & electricity"];prices.AutoScroll=false;
        foreach(Control c in prices.Controls){
            // Every price card is moved to y=76 with a fixed height of 410.
            if(c is PmcCard){c.Top=76;c.Height=410;}
            if(c is Button && c.Text=="Save preferences")FitFooter(prices,c,pricingFeedback);
        }
        pages["App lock"].AutoScroll=false;
        // The diagnostics control fills the page below y=76 with minimums of 700x300, after which
        // noScrollMenusReady is set.
        Panel diagnosticsPage=pages["Diagnostics"];diagnosticsPage.AutoScroll=false;diagnostics.SetBounds(0,76,Math.Max(700,diagnosticsPage.ClientSize.Width-12),Math.Max(300,diagnosticsPage.ClientSize.Height-90));noScrollMenusReady=true;
        Panel overview=pages["Overview"];
        overview.AutoScrollMinSize=Size.Empty;overview.AutoScroll=false;moreDetails.Visible=false;
        CompactWalletMenus();
    }
    /// <summary>
    /// Walks the whole control tree, hiding labels not in keep whose text is over 90 characters or
    /// starts with one of the listed prefixes. It recurses into every child, labels included.
    /// </summary>
    private void HideExplanations(Control root,HashSet<Control> keep){
        foreach(Control child in Children(root)){
            Label label=child as Label;
            if(label!=null && !keep.Contains(label)){
                if(label.Text.Length>90 || label.Text.StartsWith("GPU limit is") || label.Text.StartsWith("Active:") || label.Text.StartsWith("Detected locations") || label.Text.StartsWith("Local data")) label.Visible=false;
            }
            HideExplanations(child,keep);
        }
    }
    /// <summary>
    /// Creates the Mining details page and sorts the moreDetails children. costSection goes to
    /// Electricity, charts, history title and range go to History, and the profile selector, its
    /// message and the "Use mode" button move onto Overview; everything else goes to Hardware.
    /// </summary>
    private void BuildDetailsMenu(){
        Panel page=NewPage("Mining details");
        PageText(page,"Mining details",0,5,700,42,22);
        Button back=Button("Back to mining",Color.White,Green);back.SetBounds(720,5,200,46);back.Anchor=AnchorStyles.Top|AnchorStyles.Right;back.Click+=delegate{ShowPage("Overview");};page.Controls.Add(back);
        List<Control>[] groups=new List<Control>[4];for(int i=0;i<4;i++)groups[i]=new List<Control>();
        foreach(Control c in Children(moreDetails)){
            if(c==costSection)groups[1].Add(c);
            else if(c==detailCharts||c==detailHistoryTitle||c==range)groups[2].Add(c);
            else if(c==Frame(overviewProfileSlot)||c==overviewProfileSlot||c==overviewProfileMessage||c is Button&&c.Text=="Use mode")groups[3].Add(c);
            else groups[0].Add(c);
        }
        Panel overview=pages["Overview"];
        foreach(Control c in groups[3]){
            overview.Controls.Add(c);
            if(c==overviewProfileSlot){c.SetBounds(440,3,300,38);c.Anchor=AnchorStyles.Top|AnchorStyles.Right;c.BringToFront();}
            else if(c==overviewProfileMessage){c.SetBounds(440,49,490,28);c.Anchor=AnchorStyles.Top|AnchorStyles.Right;c.Visible=false;c.TextChanged+=delegate{c.Visible=!string.IsNullOrEmpty(c.Text)&&!c.Text.StartsWith("Active:");};}
            else if(c is Button){c.Text="Apply mode";c.SetBounds(754,0,174,46);c.Anchor=AnchorStyles.Top|AnchorStyles.Right;c.BringToFront();}
        }
        SectionMenu(page,new[]{"Hardware","Electricity","History"},new[]{groups[0],groups[1],groups[2]},66,134,0);
    }
    private void MinimalChrome(){
        this.Text="Belterel";
        SolidButtons(this);
        HidePowerHints(pages["Power profiles"]);
        walletBack.BackColor=walletSetupShortcut.BackColor=Color.White;walletBack.Height=walletSetupShortcut.Height=44;
        walletPriceStatus.Visible=false;
        walletSync.Visible=false;
        explorerBalance.Visible=false;
        walletMessage.TextChanged+=delegate{
            string text=walletMessage.Text;
            // Routine wallet confirmations are hidden and any other message is shown; the label
            // starts hidden until its text changes.
            walletMessage.Visible=!(text=="Activity updated from the explorer." || text.StartsWith("Your existing address") || text.StartsWith("Selected ") || text.StartsWith("This local wallet controls") || text.StartsWith("Showing your existing") || text.StartsWith("New address for this local wallet"));
        };
        walletMessage.Visible=false;
        // Market status stays hidden for quote, cache and source details and appears for any other
        // text.
        marketSettingsStatus.TextChanged+=delegate{string text=marketSettingsStatus.Text;marketSettingsStatus.Visible=!(text.Contains("Quote timestamp")||text.Contains("Hourly")||text.Contains("hourly cache")||text.Contains("Quote source")||text.Contains("CoinMarketCap ·")||text.Contains("This app:"));};
        marketSettingsStatus.Visible=false;
        poolStatus.Visible=false;
        // Pool notes 0, 1 and 3 are shown as single centred 22-pixel lines, index 2 is left as it
        // is, and null entries are skipped.
        foreach(int i in new[]{0,1,3}){
            if(poolNotes[i]!=null){poolNotes[i].Visible=true;poolNotes[i].Height=22;poolNotes[i].TextAlign=ContentAlignment.MiddleCenter;}
        }
        foreach(Label label in costNotes)if(label!=null)label.Visible=false;
        costStatus.Visible=false;
        foreach(Control c in pages["Settings"].Controls)if(c is Label && c.Text=="Make Belterel yours."){c.Visible=false;}
        // Visibility of the mining detail is re-evaluated on each text change and once now.
        stateDetail.TextChanged+=delegate{UpdateMinimalMiningDetail();};
        UpdateMinimalMiningDetail();
    }
    private void HidePowerHints(Control root){
        foreach(Control child in Children(root)){
            if(child is Label && (child.Text.StartsWith("Adjust the sliders")||child.Text.StartsWith("GPU limit is")||child.Text.StartsWith("Active:")))child.Visible=false;
            HidePowerHints(child);
        }
    }
    private void SolidButtons(Control root){
        foreach(Control child in Children(root)){
            // Recursively turns Paper-coloured buttons white; buttons with other colours keep
            // them.
            Button b=child as Button;if(b!=null && b.BackColor==Paper)b.BackColor=Color.White;
            SolidButtons(child);
        }
    }
    private void UpdateMinimalMiningDetail(){
        string text=stateDetail.Text.ToLowerInvariant();
        // Text is lower-cased so the keyword checks ignore case. The detail shows while stopping,
        // until launchingUntil passes, when a problem keyword appears, or when the Status is
        // Paused or Error.
        stateDetail.Visible=stopping || DateTime.UtcNow<launchingUntil || text.Contains("error") || text.Contains("could not") || text.Contains("not started") || text.Contains("not confirmed") || text.Contains("stale") || text.Contains("no fresh") || text.Contains("cooling") || S(state,"Status")=="Paused" || S(state,"Status")=="Error";
    }
    private void EnableFirstRun(){
        Shown+=delegate{
            // Setting BELTEREL_COMPONENT_TEST to "1" skips onboarding entirely.
            if(Environment.GetEnvironmentVariable("BELTEREL_COMPONENT_TEST") == "1"){return;}
            // BeginInvoke queues the dialog so it opens after the Shown handler returns; a saved
            // OnboardingCompleted flag or an existing payout address suppresses it.
            if(!settings.ContainsKey("OnboardingCompleted") && string.IsNullOrWhiteSpace(PayoutAddress))this.BeginInvoke((Action)ShowFirstRun);
        };
    }
    private void ShowFirstRun(){
        var engine=LocalWallet();
        var names=new List<string>();foreach(MiningProfile profile in profileStore.Profiles)names.Add(profile.Name);
        // Wallet import (restore) or creation runs on the thread pool so the dialog stays
        // responsive.
        Func<bool,string,string,Task<string>> setup=async delegate(bool restore,string name,string entry){
            return await Task.Run(delegate{return restore?engine.Import(name,entry):engine.Create(name,entry);});
        };
        Func<Task> sync=delegate{return Task.Run(delegate{SyncOrThrow();});};
        // A null currency, null rate or negative mode leaves that setting untouched. Every call
        // fills an empty PoolUrl, marks onboarding complete and writes the whole settings
        // dictionary to SettingsFile, so the dialog is not offered again.
        Action<string,decimal?,int> choose=delegate(string currency,decimal? rate,int mode){
            if(currency!=null){settings["DisplayCurrency"]=currency;currencyChoice.SelectedItem=currency;}
            if(rate.HasValue){settings["ElectricityPerKwh"]=rate.Value;electricityRate.Value=rate.Value;enableElectricity.Checked=true;}
            if(mode>=0){profileStore.ActiveSlot=mode;SaveProfileFile();LoadProfileEditor(mode);}
            if(string.IsNullOrEmpty(S(settings,"PoolUrl")))settings["PoolUrl"]="stratum+ssl://prl.kryptex.network:8048";
            settings["OnboardingCompleted"]=true;
            System.IO.File.WriteAllText(SettingsFile,json.Serialize(settings));
        };
        using(BelterelWelcome welcome=new BelterelWelcome(setup,sync,choose,names.ToArray(),engine.Exists)){
            welcome.PresentOn(Screen.FromControl(this));
            // Cancelling the welcome dialog closes the main window instead of showing the
            // dashboard.
            if(welcome.ShowDialog(this)!=DialogResult.OK){Close();return;}
        }
        ShowPage("Overview");RefreshDashboard();
    }
    /// <summary>
    /// Stores the unlock controls used later by ChooseUnlock and ArrangeUnlockCard;
    /// ArrangeUnlockCard replaces these fixed positions with scaled ones.
    /// </summary>
    private void AddPasswordUnlockChoice(Control card,Label prompt,Button unlock){
        unlockPrompt=prompt;walletUnlockButton=unlock;prompt.Text="Enter your app PIN";
        prompt.SetBounds(24,82,482,32);
        pinUnlockChoice=Button("PIN",Green,Color.White);passwordUnlockChoice=Button("Wallet password",Color.White,Green);
        pinUnlockChoice.SetBounds(30,124,150,44);passwordUnlockChoice.SetBounds(194,124,306,44);
        card.Controls.Add(pinUnlockChoice);card.Controls.Add(passwordUnlockChoice);
        walletPinInput.Top=190;walletLockFeedback.Top=245;unlock.Top=310;card.Height=390;
        pinUnlockChoice.Click+=delegate{ChooseUnlock(false);};
        passwordUnlockChoice.Click+=delegate{ChooseUnlock(true);};
    }
    /// <summary>
    /// Ignored during an unlock attempt. Switching mode clears the typed input and feedback, swaps
    /// the button colours and re-arranges the card.
    /// </summary>
    private void ChooseUnlock(bool password){if(unlockBusy)return;passwordUnlock=password;walletPinInput.Clear();walletLockFeedback.Text="";unlockPrompt.Text=password?"Enter your local wallet password":"Enter your app PIN";pinUnlockChoice.BackColor=password?Color.White:Green;pinUnlockChoice.ForeColor=password?Green:Color.White;passwordUnlockChoice.BackColor=password?Green:Color.White;passwordUnlockChoice.ForeColor=password?Color.White:Green;ArrangeUnlockCard();walletPinInput.Focus();}

    private void ArrangeUnlockCard(){
        // Without an enabled app PIN the choice buttons hide, the card shrinks from U(390) to
        // U(320), and the prompt reads "Wallet password".
        bool pinEnabled=appPin!=null&&appPin.Enabled;
        pinUnlockChoice.Visible=passwordUnlockChoice.Visible=pinEnabled;
        Control card=walletUnlockButton.Parent;card.Height=pinEnabled?U(390):U(320);
        if(pinEnabled){
            pinUnlockChoice.SetBounds(U(30),U(124),U(228),U(44));passwordUnlockChoice.SetBounds(U(272),U(124),U(228),U(44));
            unlockPrompt.TextAlign=ContentAlignment.MiddleCenter;unlockPrompt.SetBounds(U(24),U(82),U(482),U(32));
            Frame(walletPinInput).Top=U(190);walletLockFeedback.Top=U(245);walletUnlockButton.Top=U(310);
        } else {
            unlockPrompt.Text="Wallet password";unlockPrompt.TextAlign=ContentAlignment.MiddleCenter;unlockPrompt.SetBounds(U(30),U(97),U(470),U(30));
            Frame(walletPinInput).Top=U(140);walletLockFeedback.Top=U(192);walletUnlockButton.Top=U(246);
        }
        if(walletLockOverlay!=null)walletLockOverlay.PerformLayout();
    }
    private async void UnlockWalletScreen(){
        // Guards against re-entry; the finally block always clears the input and re-enables the
        // controls, whether or not the unlock succeeds.
        if(unlockBusy)return;
        unlockBusy=true;walletUnlockButton.Enabled=walletPinInput.Enabled=false;
        try{
            // PIN verification runs off the UI thread and is skipped entirely in password mode.
            bool pinUnlocked=!passwordUnlock&&await Task.Run(delegate{return appPin!=null&&appPin.Enabled&&appPin.Verify(walletPinInput.Text);});
            // After a correct PIN, an existing local wallet is unlocked with the password returned
            // by WalletPasswordAfterPin.
            if(pinUnlocked){if(LocalWallet().Exists)await Task.Run(delegate{LocalWallet().UnlockPassword(appPin.WalletPasswordAfterPin(walletPinInput.Text));});SetAppUnlocked(true);return;}
            // The typed text is used as the wallet password when password mode is chosen or no PIN
            // is enabled, and RememberWallet runs after a successful unlock; a wrong PIN only sets
            // the feedback text.
            if(passwordUnlock||appPin==null||!appPin.Enabled){
                await Task.Run(delegate{LocalWallet().UnlockPassword(walletPinInput.Text);appPin.RememberWallet(walletPinInput.Text);});
                SetAppUnlocked(true);
            } else walletLockFeedback.Text="The PIN did not match. Try the wallet password if you do not remember it.";
        } catch(Exception ex){walletLockFeedback.Text=FriendlyWalletError(ex);}
        finally{unlockBusy=false;walletPinInput.Text="";walletUnlockButton.Enabled=walletPinInput.Enabled=true;walletPinInput.Focus();}
    }
}
