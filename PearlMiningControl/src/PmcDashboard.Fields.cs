/*
 * Declares the dashboard form's shared state and builds part of its UI: the sidebar brand, section
 * highlighting, the bug-report button, the prices-and-electricity settings page and the
 * electricity cost cards. The settings dictionary is the hub. BuildPriceSettings fills the price
 * controls from it, SavePriceSettings writes the controls back into it and serializes it to
 * SettingsFile, and then it asks the market, wallet, pool and cost displays to redraw.
 * DisplayCurrency and SelectedCoinPrice read from settings and marketState on every call, so every
 * Money and FiatEstimate string follows the most recently saved currency. RecordedKwh turns
 * consecutive power samples into energy for the cost cards.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Resources;

using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Threading;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Globalization;
    using System.Drawing.Printing;
using System.Windows.Forms.DataVisualization.Charting;
using AForge.Video;
using AForge.Video.DirectShow;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;
public partial class PmcDashboard : System.Windows.Forms.Form, IBelterelWindowFrame {
    /// <summary>
    /// Keys are compared with the section names produced in UpdateBelterelNavigation, so a button
    /// is only ever highlighted if its key is exactly "Overview", "Wallet" or "Settings".
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string,System.Windows.Forms.Button> navigationButtons=new System.Collections.Generic.Dictionary<string,System.Windows.Forms.Button>();
    /// <summary>
    /// Win32 RedrawWindow import: a window handle, optional rectangle and region pointers
    /// (IntPtr.Zero covers the whole window) and a set of RDW_* flags.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RedrawWindow(System.IntPtr window, System.IntPtr rectangle, System.IntPtr region, System.UInt32 flags);


    private PmcBugButton bugReportButton;
    /// <summary>
    /// Re-entry guard for the bug-report click handler. It is set before the dialog opens and
    /// cleared in its finally block.
    /// </summary>
    private bool bugReportOpen;
    System.Windows.Forms.ComboBox currencyChoice;
    System.Windows.Forms.NumericUpDown electricityRate,measuredWatts;
    System.Windows.Forms.CheckBox useMeasuredPower,enableElectricity;
    System.Windows.Forms.Label pricingFeedback,tariffCaption,costStatus;
    /// <summary>
    /// Each array has three slots, filled by BuildCostCards in column order: cost per hour, energy
    /// over 24 hours, cost over 24 hours.
    /// </summary>
    System.Windows.Forms.Label[] costValues=new System.Windows.Forms.Label[3],costNotes=new System.Windows.Forms.Label[3];
    System.Windows.Forms.Panel costSection;
    /// <summary>
    /// Set by BuildCostCards from whether the ElectricityPerKwh key exists, the same test that
    /// decides the cost section's initial visibility.
    /// </summary>
    bool costLayoutEnabled=false;
    System.Collections.Generic.Dictionary<System.Windows.Forms.Control,int> costChartPositions=new System.Collections.Generic.Dictionary<System.Windows.Forms.Control,int>();

    private readonly string root;
    private readonly System.Web.Script.Serialization.JavaScriptSerializer json=new System.Web.Script.Serialization.JavaScriptSerializer();
    private System.Windows.Forms.Label status, stateDetail, freshness;
    private System.Windows.Forms.Button start, stop, miningSettingsShortcut;
    private System.Windows.Forms.Panel pageHost; private System.Collections.Generic.Dictionary<string,System.Windows.Forms.Panel> pages=new System.Collections.Generic.Dictionary<string,System.Windows.Forms.Panel>();
    private System.Collections.Generic.Dictionary<string,System.Windows.Forms.Label> values=new System.Collections.Generic.Dictionary<string,System.Windows.Forms.Label>(), notes=new System.Collections.Generic.Dictionary<string,System.Windows.Forms.Label>();
    /// <summary>
    /// In settings, the presence of the ElectricityPerKwh key is the on/off switch for electricity
    /// estimates. SavePriceSettings removes the key rather than storing a zero.
    /// </summary>
    private System.Collections.Generic.Dictionary<string,object> state=new System.Collections.Generic.Dictionary<string,object>(), settings=new System.Collections.Generic.Dictionary<string,object>();
    /// <summary>
    /// Ordered samples that RecordedKwh walks in adjacent pairs. Their Time, Mining, SessionId and
    /// Power fields decide which intervals count as energy.
    /// </summary>
    private System.Collections.Generic.List<Sample> history=new System.Collections.Generic.List<Sample>();
    private System.Windows.Forms.DataVisualization.Charting.Chart performance,thermals,shares; private System.Windows.Forms.ComboBox range; private System.Windows.Forms.TextBox miningAddress,pool; private System.Windows.Forms.Label settingsMessage;
    private System.Windows.Forms.RichTextBox diagnostics; private System.Windows.Forms.Timer timer; private bool live,stopping,closing; private System.DateTime launchingUntil; private System.DateTime stopAt;
    private long historyOffset; private int tick; private string historyFragment; private string launchError;
    private readonly System.Collections.Generic.List<Action> dpiLayouts=new System.Collections.Generic.List<Action>();
    private readonly System.Collections.Generic.Dictionary<System.Windows.Forms.Control,DpiFont> dpiFonts=new System.Collections.Generic.Dictionary<System.Windows.Forms.Control,DpiFont>();
    private bool restoringFonts, dpiTransition, dpiRefreshing, dpiShown;
    private readonly System.Collections.Generic.Dictionary<System.Windows.Forms.TableLayoutPanel,GridSpec> dpiGrids=new System.Collections.Generic.Dictionary<System.Windows.Forms.TableLayoutPanel,GridSpec>();
    private readonly System.Windows.Forms.Timer dpiSettleTimer;
    private float appliedDpiScale=1f;
    private string pendingProfileRequest;
    private System.DateTime profileRequestDeadline=System.DateTime.MinValue;
    private bool noScrollMenusReady;
    private readonly System.Collections.Generic.Dictionary<System.Windows.Forms.Control,Action> sectionLayouts=new System.Collections.Generic.Dictionary<System.Windows.Forms.Control,Action>();
    private bool passwordUnlock, unlockBusy;
    private System.Windows.Forms.Button pinUnlockChoice;
    private System.Windows.Forms.Button passwordUnlockChoice;
    private System.Windows.Forms.Button walletUnlockButton;
    private System.Windows.Forms.Label unlockPrompt;
    private readonly PmcKryptexSettingsClient payoutSettingsClient=new PmcKryptexSettingsClient();
    private PmcPayoutSettings payoutSettings;
    private System.Windows.Forms.NumericUpDown payoutAmount; private System.Windows.Forms.TextBox payoutIp; private System.Windows.Forms.Label payoutFeedback,payoutLimits,payoutIpLabel;
    private System.Windows.Forms.Button payoutBack; private string payoutReturnPage="Pool";
    private System.Windows.Forms.Button payoutApply; private bool payoutSettingsBusy;
    private Action updatePoolFieldVisibility;
    private PmcPinService appPin; private System.DateTime pinAccessUntil=System.DateTime.MinValue;
    private System.Windows.Forms.Label pinStatus; private PmcCard pinCard; private System.Windows.Forms.Button pinSetupAction,pinRemoveAction,pinForgetAction,pinRecoveryAction;
    private PmcPoolClient poolClient; private PmcPoolSnapshot poolSnapshot;
    private System.Windows.Forms.Label poolStatus,poolSummary,poolHeading; private System.Windows.Forms.Label[] poolValues=new System.Windows.Forms.Label[4], poolNotes=new System.Windows.Forms.Label[4];
    private PmcProgressBar payoutProgress;
    private bool poolBusy;
    private System.DateTime lastPoolTick=System.DateTime.MinValue;
    private string poolAddress;
    private System.Windows.Forms.ComboBox poolChoice;
    private System.Windows.Forms.Label poolChoiceNote;
    private readonly System.Collections.Generic.List<System.Windows.Forms.Button> profileDeleteButtons=new System.Collections.Generic.List<System.Windows.Forms.Button>();
    private MiningProfileStore profileStore;
    private System.Windows.Forms.ComboBox profileSlot, gameProfileSlot, overviewProfileSlot, priorityChoice;
    private System.Windows.Forms.Label overviewProfileMessage;
    private System.Windows.Forms.TextBox profileName;
    private System.Windows.Forms.NumericUpDown gpuLimit,cpuLimit,displayMinutes,sleepMinutes,pauseTemp,resumeTemp,resumeDelay;
    private System.Windows.Forms.CheckBox preventSleep,keepDisplay,disableSaver;
    private System.Windows.Forms.CheckedListBox launcherList; private System.Windows.Forms.ListBox pauseGames,excludeGames,customFolders,discoveredLibraries;
    private System.Windows.Forms.Label profileMessage,gameMessage,activeProfileNote;
    private System.Diagnostics.Process discoveryProcess; private System.Collections.Generic.List<PmcToggle> launcherToggles=new System.Collections.Generic.List<PmcToggle>(); private System.Collections.Generic.List<string> discoveredPaths=new System.Collections.Generic.List<string>();
    private bool fillingProfile; private int gpuMinimum;
    private System.Windows.Forms.Label responsiveOverviewTitle;
    private System.Windows.Forms.TableLayoutPanel responsiveActions,responsiveMetrics,responsiveRewards;
    private System.Windows.Forms.Button responsiveApply,responsiveRefresh;
    private PmcCard responsivePriceCard;
    private System.Windows.Forms.Label currencyCaption,wattsCaption;
    private System.Windows.Forms.Button priceSave,priceBack;
    private System.Nullable<decimal> confirmedSpendable;
    private bool walletSynced,feeBusy;
    private int confirmedInputs;
    private decimal selectedFraction;
    private bool choosingAmount=false;
    private System.Windows.Forms.Button reviewSend,openSendWallet;
    private System.Collections.Generic.List<System.Windows.Forms.Button> amountShortcuts=new System.Collections.Generic.List<System.Windows.Forms.Button>();
    private System.Collections.Generic.List<System.Windows.Forms.Button> feeChoices=new System.Collections.Generic.List<System.Windows.Forms.Button>();
    private System.Windows.Forms.Label spendableCaption,feeEstimateCaption;
    private System.Windows.Forms.PictureBox receiveQr; private PmcAddressDisplay receiveDisplay;
    private decimal[] feeRates;
    private int selectedFee;
    private System.DateTime feeFetched;
    private string feeNetwork;

    private bool simpleOverviewReady;
    private bool detailsOpen;
    private System.Windows.Forms.Panel moreDetails,detailCharts;
    private System.Windows.Forms.Button moreDetailsButton;
    private System.Windows.Forms.Label detailHistoryTitle,overviewHint;
    private readonly System.Windows.Forms.ToolTip simpleTips=new System.Windows.Forms.ToolTip();
    private bool symmetryReady=false,symmetryBusy=false,symmetryQueued=false;
    private readonly System.Collections.Generic.Dictionary<System.Windows.Forms.Control,int> preferredWidths=new System.Collections.Generic.Dictionary<System.Windows.Forms.Control,int>();
    private readonly System.Collections.Generic.Dictionary<System.Windows.Forms.Control,int> preferredLefts=new System.Collections.Generic.Dictionary<System.Windows.Forms.Control,int>();
    private readonly System.Collections.Generic.HashSet<System.Windows.Forms.Control> symmetryManaged=new System.Collections.Generic.HashSet<System.Windows.Forms.Control>();
    private readonly System.Collections.Generic.HashSet<System.Windows.Forms.Control> symmetryWatched=new System.Collections.Generic.HashSet<System.Windows.Forms.Control>();
    private PmcToggle automaticUpdates;
    private System.Windows.Forms.Label updateStatus;
    private System.Windows.Forms.Button updateCheck,updateInstall;
    private PmcUpdateRelease availableUpdate;
    private bool updateBusy;
    private readonly System.Windows.Forms.Timer updateTimer;
    private System.DateTime lastUpdateCheck=System.DateTime.MinValue;
    private System.Windows.Forms.Panel priceApiPanel;
    private System.Windows.Forms.Button currencyTab,priceApiTab;
    private bool showPriceApi;
    private System.Windows.Forms.FlowLayoutPanel recipientCards;
    private bool showSavedRecipients;
    private PmcRecipientStore recipients;
    private System.Windows.Forms.Button saveContact;
    private PmcWalletEngine wallet;
    private bool walletBusy;
    private bool changingWalletNetwork;
    private System.DateTime lastWalletRead=System.DateTime.MinValue;
    private System.Windows.Forms.ComboBox walletNetwork;
    private System.Windows.Forms.TextBox receiveAddress,sendRecipient;
    private System.Windows.Forms.NumericUpDown sendAmount,sendFee;
    private System.Windows.Forms.Label walletMessage,walletBalance,walletSync,explorerBalance,sendResult;
    private System.Windows.Forms.DataGridView walletHistory;
    private System.Collections.Generic.List<System.Windows.Forms.Button> walletButtons=new System.Collections.Generic.List<System.Windows.Forms.Button>();
    private PmcWalletCatalog walletCatalog;
    private System.Windows.Forms.Panel walletSelector;
    private string pendingWalletId,pendingWalletPrevious;
    private bool walletCompact=false;
    private int activityPage=0;
    private System.Windows.Forms.Label activityPageLabel;
    private System.Windows.Forms.Button activityPrevious,activityNext,walletActivityButton;
    private System.Windows.Forms.Panel walletBody,walletActivity,walletHomeContent;
    private System.Windows.Forms.TableLayoutPanel walletActions;
    private System.Windows.Forms.Label activityHeading,walletBalanceCaption,sendBalanceCaption,sendBalanceValue;
    private System.Windows.Forms.Button activityRefresh,activityExplorer,walletBack,walletSetupShortcut;
    private System.Collections.Generic.Dictionary<string,System.Windows.Forms.Panel> walletViews=new System.Collections.Generic.Dictionary<string,System.Windows.Forms.Panel>();
    private System.Windows.Forms.Label walletViewTitle,walletFiat,walletPriceStatus;
    private PmcAddressDisplay walletHomeAddress;
    private System.Windows.Forms.TextBox marketKeyInput;
    private System.Windows.Forms.NumericUpDown priceRefreshMinutes;
    private System.Windows.Forms.Label marketSettingsStatus;
    private PmcMarketClient marketClient;
    private PmcMarketState marketState;
    private bool marketBusy;
    private bool walletLayoutReady;
    /// <summary>
    /// SavePriceSettings resets this to DateTime.MinValue just before requesting a price, so the
    /// last market tick appears as old as possible.
    /// </summary>
    private System.DateTime lastMarketTick=System.DateTime.MinValue;
    private System.DateTime lastExplorerRead=System.DateTime.MinValue;
    private System.Nullable<decimal> displayedWalletBalance;
    private bool arrangingWalletHome;
    private System.Windows.Forms.Panel walletLockOverlay;
    private System.Windows.Forms.Button walletForgotPin;
    private System.Windows.Forms.TextBox walletPinInput;
    private System.Windows.Forms.Label walletLockFeedback;
    private bool frameRefreshQueued;

    private BelterelWindowBar windowBar;

/// <summary>
/// Both images load from the root folder only when the file exists. Otherwise the PictureBox stays
/// blank but still holds its bounds. Image.FromFile keeps the file open for as long as the image
/// lives.
/// </summary>
private void BuildBelterelBrand(System.Windows.Forms.Panel sidebar){
    System.Windows.Forms.PictureBox symbol=new System.Windows.Forms.PictureBox{
        Bounds=new System.Drawing.Rectangle(24,28,140,80),SizeMode=System.Windows.Forms.PictureBoxSizeMode.Zoom,
        BackColor=System.Drawing.Color.Transparent,AccessibleName="Belterel folded-wing V symbol"};
    string symbolPath=System.IO.Path.Combine(root,"belterel-symbol.png");
    if(System.IO.File.Exists(symbolPath))symbol.Image=System.Drawing.Image.FromFile(symbolPath);
    sidebar.Controls.Add(symbol);

    System.Windows.Forms.PictureBox wordmark=new System.Windows.Forms.PictureBox{
        Bounds=new System.Drawing.Rectangle(22,122,144,48),SizeMode=System.Windows.Forms.PictureBoxSizeMode.Zoom,
        BackColor=System.Drawing.Color.Transparent,AccessibleName="Belterel"};
    string nameStylePath=System.IO.Path.Combine(root,"belterel-wordmark.png");
    if(System.IO.File.Exists(nameStylePath))wordmark.Image=System.Drawing.Image.FromFile(nameStylePath);
    sidebar.Controls.Add(wordmark);

    // The category label is created, emptied and hidden, yet still added, so it sits in the
    // sidebar's control collection without showing anything.
    System.Windows.Forms.Label category=Label("MINING & WALLET",8,Muted);
    category.SetBounds(24,181,152,24);
    category.Text="";
    category.Visible=false;
    sidebar.Controls.Add(category);
}
/// <summary>
/// Maps a page name to its sidebar section: "Overview" and "Mining details" go to Overview,
/// "Wallet" goes to Wallet, and any other page, such as "Prices &amp; electricity", goes to
/// Settings. Every button is restyled, so the previous highlight is cleared in the same pass.
/// </summary>
private void UpdateBelterelNavigation(string page){
    string section=page=="Overview" || page=="Mining details"?"Overview":page=="Wallet"?"Wallet":"Settings";
    foreach(System.Collections.Generic.KeyValuePair<string,System.Windows.Forms.Button> navigationButton in navigationButtons){
        bool current=navigationButton.Key==section;
        navigationButton.Value.BackColor=current?System.Drawing.Color.FromArgb(225,244,234):System.Drawing.Color.White;
        navigationButton.Value.ForeColor=current?Green:Ink;
        navigationButton.Value.AccessibleDescription=current?"Current section":"Open "+navigationButton.Value.Text;
        // Forces a repaint, so the new colours show even on a button that draws itself.
        navigationButton.Value.Invalidate();
    }
}
    /// <summary>
    /// Requires status to already sit two levels deep in the control tree, because the button is
    /// added to the grandparent of status. Call this only after that label has been placed.
    /// </summary>
    private void BuildBugReporting(){
    bugReportButton=new PmcBugButton{Size=new System.Drawing.Size(36,36),Anchor=System.Windows.Forms.AnchorStyles.Top|System.Windows.Forms.AnchorStyles.Right};
    status.Parent.Parent.Controls.Add(bugReportButton);
    bugReportButton.Click+=delegate{
        if(bugReportOpen)return;
        bugReportOpen=true;
        bugReportButton.Enabled=false;
        try{
            byte[] image=null;
            // A failed screenshot is swallowed, so the dialog still opens, with a null image.
            try{image=PmcBugCapture.Capture(this);}catch{}
            using(PmcBugDialog report=new PmcBugDialog(image,null)){
                report.ShowDialog(this);
            }
        }finally{
            bugReportOpen=false;
            bugReportButton.Enabled=true;
        }
    };
}

    /// <summary>
    /// Any saved value that is not found in FiatCodes falls back to "GBP", so callers always get a
    /// listed code.
    /// </summary>
    string DisplayCurrency{get{
        string currency=S(settings,"DisplayCurrency");
        return System.Array.IndexOf(FiatCodes,currency)<0?"GBP":currency;
    }}
    /// <summary>
    /// Returns the cached price only when its quote currency equals DisplayCurrency. A quote in any
    /// other currency gives null instead of being shown under the wrong code.
    /// </summary>
    System.Nullable<decimal> SelectedPearlPrice{get{
        return marketState!=null&&marketState.QuoteCurrency==DisplayCurrency?(System.Nullable<decimal>)marketState.Price:null;
    }}
    /// <summary>
    /// Uses invariant culture, so the output never depends on the user's locale. For example,
    /// 1234.5 formats as "GBP 1,234.50".
    /// </summary>
    string Money(decimal amount){
        return DisplayCurrency+" "+amount.ToString("N2",System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Returns "Price unavailable" when either the coin amount or the matching price is missing.
    /// The double-to-decimal cast throws OverflowException for NaN, infinity or out-of-range
    /// values, and that becomes "Estimate unavailable". Example: 2.5 coins at 0.4 gives "≈ GBP
    /// 1.00".
    /// </summary>
    string FiatEstimate(System.Nullable<double> coins){
        try{return!coins.HasValue||SelectedPearlPrice==null?"Price unavailable":"≈ "+Money((decimal)coins.Value*SelectedPearlPrice.Value);}
        catch(System.OverflowException){return "Estimate unavailable";}
    }

    /// <summary>
    /// Lays out the settings page from the fields currencyChoice, electricityRate,
    /// enableElectricity, useMeasuredPower and measuredWatts, which must already be constructed
    /// because none of them is created here.
    /// </summary>
    void BuildPriceSettings(){
        System.Windows.Forms.Panel page=NewPage("Prices & electricity");
        PageText(page,"Currency & electricity",0,8,700,43,20);
        PmcCard card=new PmcCard{Bounds=new System.Drawing.Rectangle(0,90,925,460),Anchor=System.Windows.Forms.AnchorStyles.Top|System.Windows.Forms.AnchorStyles.Left|System.Windows.Forms.AnchorStyles.Right};page.Controls.Add(card);
        PageText(card,"Display currency",24,22,820,28,12);
        currencyChoice.Items.AddRange(FiatCodes); currencyChoice.SelectedItem=DisplayCurrency;currencyChoice.SetBounds(24,65,400,34);card.Controls.Add(currencyChoice);
        // The caption is kept in a field so the currency handler below can rewrite it when the
        // selection changes.
        tariffCaption=PageText(card,"Electricity price per kWh · "+DisplayCurrency,24,133,820,26,11);
        // Range 0 to 100000 at 4 decimal places, stepping by 0.01. A saved rate must fall within
        // this range for the Value assignment below to succeed.
        electricityRate.SetBounds(24,170,400,44);electricityRate.DecimalPlaces=4;electricityRate.Minimum=0;electricityRate.Maximum=100000;electricityRate.Increment=0.01M;
        System.Nullable<double> savedRate=N(settings,"ElectricityPerKwh");
        // A missing rate shows as 0. Whether estimates are on is decided separately, by the
        // checkbox.
        electricityRate.Value=(decimal)(savedRate.HasValue?savedRate.Value:0);card.Controls.Add(electricityRate);
        // Key presence, not the rate's value, sets the checkbox. A saved rate of 0 still counts as
        // enabled.
        enableElectricity.Text="Show electricity estimates";enableElectricity.SetBounds(455,170,420,44);enableElectricity.Checked=settings.ContainsKey("ElectricityPerKwh");card.Controls.Add(enableElectricity);
        // Attached only after Value is set above, so loading the saved rate does not tick the box,
        // while any later edit turns estimates on automatically.
        electricityRate.ValueChanged+=delegate{enableElectricity.Checked=true;};
        // Only the caption follows the selection straight away. DisplayCurrency and every Money
        // string change only after a save.
        currencyChoice.SelectedIndexChanged+=delegate{tariffCaption.Text="Electricity price per kWh · "+System.Convert.ToString(currencyChoice.SelectedItem);};
        // SavePriceSettings stores a bool, which is compared here through its string form "True".
        // Anything else leaves the switch off.
        useMeasuredPower.Text="Use a measured whole-PC wattage instead of GPU watts";useMeasuredPower.SetBounds(24,245,850,36);useMeasuredPower.Checked=S(settings,"UseMeasuredPower")=="True";card.Controls.Add(useMeasuredPower);
        PageText(card,"Measured whole-PC power while mining (watts)",24,306,820,27,11);
        measuredWatts.SetBounds(24,343,400,44);measuredWatts.Minimum=1;measuredWatts.Maximum=20000;
        System.Nullable<double> savedWatts=N(settings,"MeasuredPowerWatts");
        // Defaults to 350 watts when nothing is saved. It is raised to at least 1 to match
        // Minimum, so a saved 0 shows as 1.
        measuredWatts.Value=(decimal)Math.Max(1,savedWatts.HasValue?savedWatts.Value:350);card.Controls.Add(measuredWatts);
        PageText(card,"Leave the switch off to use GPU telemetry. GPU-only estimates exclude the CPU, monitors and the rest of the PC.",24,405,850,43,9);
        Button save=Button("Save preferences",Ink,System.Drawing.Color.White);save.SetBounds(0,580,250,44);save.Click+=delegate{SavePriceSettings();};page.Controls.Add(save);
        pricingFeedback=PageText(page,"Enter your rate in the selected currency, for example 0.25 for GBP 0.25 per kWh. Standing charges are excluded.",0,650,920,70,10);
        PageText(page,"Coin values are timestamped market estimates. Changing currency may wait for the existing API cooldown; quotes in another currency are never relabelled. Pool totals include all wallet workers, while electricity costs cover this PC only.",0,749,920,100,10);
    }
    /// <summary>
    /// Copies every price control into settings and overwrites SettingsFile with the whole
    /// dictionary. Settings are updated before the redraw calls, so they all read the new
    /// DisplayCurrency.
    /// </summary>
    void SavePriceSettings(){
        settings["DisplayCurrency"]=System.Convert.ToString(currencyChoice.SelectedItem);
        // Switching estimates off removes the key, which is the state BuildPriceSettings and
        // BuildCostCards test with ContainsKey.
        if(enableElectricity.Checked)settings["ElectricityPerKwh"]=electricityRate.Value;else settings.Remove("ElectricityPerKwh");
        settings["UseMeasuredPower"]=useMeasuredPower.Checked;settings["MeasuredPowerWatts"]=measuredWatts.Value;
        // If this write throws, the exception leaves the method before the feedback text and the
        // refresh calls run.
        System.IO.File.WriteAllText(SettingsFile,json.Serialize(settings));
        pricingFeedback.Text="Saved. Electricity rate: "+Money(electricityRate.Value)+" / kWh. Market quotes keep their normal cache and request limits.";
        // Resetting lastMarketTick first makes the market request treat the last tick as stale.
        // The wallet, pool and cost displays then redraw with the new currency and rate.
        lastMarketTick=System.DateTime.MinValue;RequestMarketPrice(false);RenderWalletPrice();RenderPoolProgress();RefreshCostCards();
    }

    /// <summary>
    /// Adds a three-card electricity section to the given page. Its initial visibility depends on
    /// whether a rate is saved at build time. The page variable is then pointed at the section, so
    /// every control after that goes inside it.
    /// </summary>
    void BuildCostCards(System.Windows.Forms.Panel page){
        costSection=new System.Windows.Forms.Panel{Bounds=new System.Drawing.Rectangle(0,603,943,200),Anchor=System.Windows.Forms.AnchorStyles.Top|System.Windows.Forms.AnchorStyles.Left|System.Windows.Forms.AnchorStyles.Right,Visible=settings.ContainsKey("ElectricityPerKwh")};
        costLayoutEnabled=settings.ContainsKey("ElectricityPerKwh");
        page.Controls.Add(costSection);
        page=costSection;
        PageText(page,"Electricity · this PC",0,0,700,34,16);
        costStatus=PageText(page,"GPU-only estimate · set your electricity price in Settings",0,42,930,28,9);costStatus.ForeColor=Muted;
        System.Windows.Forms.TableLayoutPanel grid=new System.Windows.Forms.TableLayoutPanel{Bounds=new System.Drawing.Rectangle(0,81,943,112),ColumnCount=3,RowCount=1,Anchor=System.Windows.Forms.AnchorStyles.Top|System.Windows.Forms.AnchorStyles.Left|System.Windows.Forms.AnchorStyles.Right};
        // Three columns of 33.333 percent each share the width equally.
        for(int column=0;column<3;column++)grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent,33.333f));
        string[] titles={"ESTIMATED COST / HOUR","RECORDED ENERGY · 24H","RECORDED COST · 24H"};
        for(int index=0;index<3;index++){
            PmcCard card=new PmcCard{Dock=System.Windows.Forms.DockStyle.Fill,Margin=new System.Windows.Forms.Padding(0,0,10,0),Padding=new System.Windows.Forms.Padding(16,10,13,10)};
            Label title=Label(titles[index],8,Muted);title.Dock=System.Windows.Forms.DockStyle.Top;title.Height=22;
            // Holds the metric text, starting as a dash until a value is written.
            Label value=Label("—",20,Ink);value.Font=PmcTypography.Make(20,System.Drawing.FontStyle.Bold);value.Dock=System.Windows.Forms.DockStyle.Top;value.Height=38;
            // The font is refitted on both text and size changes, so long values shrink to fit the
            // card width.
            value.TextChanged+=delegate(object sender,System.EventArgs e){FitMetricLabel((System.Windows.Forms.Label)sender);};
            value.SizeChanged+=delegate(object sender,System.EventArgs e){FitMetricLabel((System.Windows.Forms.Label)sender);};
            Label note=Label("Recorded segments only",8,Muted);note.Dock=System.Windows.Forms.DockStyle.Bottom;note.Height=22;
            // Docking lays out the last-added control first, so adding note, value, title puts the
            // title at the top, the value under it and the note at the bottom.
            costValues[index]=value;costNotes[index]=note;card.Controls.AddRange(new System.Windows.Forms.Control[]{note,value,title});grid.Controls.Add(card,index,0);
        }
        page.Controls.Add(grid);costStatus.Anchor=System.Windows.Forms.AnchorStyles.Top|System.Windows.Forms.AnchorStyles.Left|System.Windows.Forms.AnchorStyles.Right;
    }

    /// <summary>
    /// Integrates power samples into kilowatt-hours within the window from to to. Each adjacent
    /// pair counts only when the earlier sample was mining, the gap is above 0 and at most 45
    /// seconds, both share a session, and the clipped interval is non-empty. An empty or one-sample
    /// list returns 0.
    /// </summary>
    public static double RecordedKwh(System.Collections.Generic.List<Sample> data,System.DateTime from,System.DateTime to,System.Nullable<double> overrideWatts){
        double kwh=0;
        for(int i=1;i<data.Count;i++){
            Sample prior=data[i-1],later=data[i];
            System.TimeSpan spanAge=later.Time-prior.Time;
            if(!prior.Mining)continue;
            double span=spanAge.TotalSeconds;
            if(span<=0||span>45||prior.SessionId!=later.SessionId)continue;
            // Clips the pair's interval to the requested window, so a pair straddling from or to
            // contributes only its overlap.
            System.DateTime start=prior.Time>from?prior.Time:from,end=later.Time<to?later.Time:to;
            if(end<=start)continue;
            // overrideWatts wins when given. Otherwise a missing prior power skips the pair, and
            // the prior power is averaged with the later power when the later sample is also
            // mining and has a reading.
            System.Nullable<double> basis=overrideWatts!=null?(System.Nullable<double>)overrideWatts:(!prior.Power.HasValue?(System.Nullable<double>)null:(later.Mining&&later.Power.HasValue?(System.Nullable<double>)((prior.Power.Value+later.Power.Value)/2):prior.Power));
            // Negative, NaN or infinite wattage, including a negative override, contributes
            // nothing.
            if(!basis.HasValue||basis.Value<0||double.IsNaN(basis.Value)||double.IsInfinity(basis.Value))continue;
            // Watts times hours divided by 1000. Example: 200 W and 300 W samples 30 seconds apart
            // give 250 × 30/3600 / 1000 ≈ 0.00208 kWh.
            kwh+=basis.Value*(end-start).TotalHours/1000.0;
        }
        return kwh;
    }
}
