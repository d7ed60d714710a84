/*
 * Runs the dashboard's slow or networked actions: saving the pool payout threshold, refreshing
 * pool rewards, guarding wallet operations, fetching network fee estimates, and checking for and
 * installing app updates. Each async void handler sets a busy flag to block re-entry, does the
 * blocking work inside Task.Run, and then applies results on the UI thread. Pool and fee results
 * are dropped if the payout address or wallet network changed while the work was running. Updates
 * are blocked while mining is live or the wallet is busy, and a new version is only installed
 * after a download and a restart.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Net.NetworkInformation;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;


public partial class PmcDashboard : Form, IBelterelWindowFrame
{
 async void PayoutApply()
 {
  if(payoutSettingsBusy) return;
  try
  {
  // The saved settings must still match the current payout address and the saved mining user, so a
  // threshold is never saved against stale settings.
  if (!KryptexConfigured() || payoutSettings == null || payoutSettings.Address != PayoutAddress || miningAddress.Text.Trim() != S(settings,"MiningUser")) throw new InvalidOperationException("Save your address and refresh Kryptex settings first.");
  string ip = payoutIp.Text.Trim();
  decimal amount = payoutAmount.Value;
  PmcKryptexSettingsClient.Validate(payoutSettings, amount, ip);
  // Button2 (No) is the default, so pressing Enter does not confirm the change.
  if (MessageBox.Show(this, "Set Kryptex’s automatic payout threshold to " + amount.ToString("0.########", CultureInfo.InvariantCulture) + " PRL?", "Save payout amount", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
  payoutSettingsBusy = true; payoutApply.Enabled = false; payoutFeedback.Text = "Saving to Kryptex…";
  // The background save uses this captured reference rather than reading the field from another
  // thread.
  PmcPayoutSettings current = payoutSettings;
  try
  {
   await Task.Run(() => new PmcKryptexSettingsClient().Save(current, amount, ip));
   payoutFeedback.Text = "Saved and verified by Kryptex."; payoutIp.Clear(); payoutSettings.Threshold = amount;
   // A fresh pool client and a reset tick make the rewards view fetch again at once, so it shows
   // the new threshold.
   poolClient = new PmcPoolClient(null); lastPoolTick = DateTime.MinValue; RequestPoolProgress();
  }
  finally{ payoutSettingsBusy=false; payoutApply.Enabled=payoutSettings!=null; }
  }
  catch(Exception ex){ payoutFeedback.Text=ex.Message; }
 }
 async void RequestPoolProgress()
 {
  if(poolBusy || poolClient==null) return;
  // The tick is stamped before the host check, so polling of pools other than Kryptex is also
  // throttled.
  lastPoolTick=DateTime.UtcNow;
  if(!Uri.TryCreate(S(settings,"PoolUrl"), UriKind.Absolute, out Uri uri) || !IsKryptexHost(uri.Host))
  {
   poolHeading.Text="Rewards"; poolStatus.Text="Live statistics are currently available for Kryptex only. Use Change pool to view Pearl pool options.";
   poolSnapshot=null; ClearPoolProgress(); poolSummary.Text="Your configured pool: "+S(settings,"PoolUrl")+". Other pools have setup information and compatibility notes.";
   return;
  }
  poolHeading.Text="Rewards";
  string address=PayoutAddress;
  // When the address changes, the old rewards are cleared before the fetch so they are never shown
  // under the new address.
  if(poolAddress!=address){ poolAddress=address; poolSnapshot=null; ClearPoolProgress(); }
  poolBusy=true; poolStatus.Text="Updating rewards…";
  try{
   var snapshot=await Task.Run(() => poolClient.Fetch(address));
   // The result is dropped if the payout address changed during the fetch.
   if(address!=PayoutAddress) return;
   poolSnapshot=snapshot; RenderPoolProgress();
  }catch{ poolStatus.Text="Pool progress unavailable. Retrying later."; }
  finally{ poolBusy=false; }
 }
 async void RunWalletOperation(Func<Task> action)
 {
  // The network selector and every wallet button stay disabled until the action ends, so at most
  // one wallet operation runs at a time. Errors go to both the wallet and send labels.
  if(walletBusy)return; walletBusy=true; walletNetwork.Enabled=false; foreach(var button in walletButtons)button.Enabled=false; try{await action();}catch(Exception ex){walletMessage.Text=ex.Message;sendResult.Text=ex.Message;}finally{walletBusy=false; walletNetwork.Enabled=true; foreach(var button in walletButtons)button.Enabled=true; UpdateSendControls();}
 }
 async void FeeFetchIfNeeded()
 {
  // Estimates are cached per network for 5 minutes. For example, the same network fetched 3
  // minutes ago is skipped, but switching network fetches at once.
  if(feeBusy || (feeNetwork==WalletNetworkName && (DateTime.UtcNow-feeFetched).TotalMinutes<5)) return;
  // The network and time are stamped before fetching, so a failed fetch also waits 5 minutes
  // before it is tried again.
  feeBusy = true; string network = WalletNetworkName; feeNetwork=network; feeFetched=DateTime.UtcNow; feeEstimateCaption.Text="Fetching network fee estimates…";
  try {
   decimal[] rates = await Task.Run(() =>
   {
    // Estimates target confirmation within 1, 10 and 25 blocks. Any single failure throws and
    // discards all three.
    decimal[] result=new decimal[3]; int[] blocks={1,10,25};
    for(int i=0;i<3;i++)
    {
     string host = network=="mainnet" ? "blockbook.pearlresearch.ai" : "blockbook.testnet.pearlresearch.ai";
     var request=(HttpWebRequest)WebRequest.Create("https://"+host+"/api/v1/estimatefee/"+blocks[i]);
     request.AllowAutoRedirect=false; request.Timeout=request.ReadWriteTimeout=10000;
     using(var response=(HttpWebResponse)request.GetResponse())
     {
      if(response.StatusCode!=HttpStatusCode.OK || response.ContentLength>16384) throw new IOException();
      using(var reader=new StreamReader(response.GetResponseStream()))
      {
       // Reading one char past the 16384 limit catches oversized bodies even when ContentLength is
       // unknown (-1).
       var buffer=new char[16385]; int count=reader.ReadBlock(buffer,0,buffer.Length);
       if(count>16384) throw new IOException();
       var reply = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(new string(buffer,0,count));
       decimal rate; if(!decimal.TryParse(Convert.ToString(reply["result"],CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out rate) || rate<0m || rate>0.1m) throw new IOException();
       result[i]=Math.Max(0.00001m,rate);
      }
     }
    }
    return result;
   });
   // Rates for a network that is no longer selected are discarded.
   if(network!=WalletNetworkName) return;
   feeRates=rates; ChooseFee(selectedFee); feeEstimateCaption.Text="Network estimate: about 45 minutes";
  } catch { if(network==WalletNetworkName) feeEstimateCaption.Text="About 45 minutes · live fee estimate unavailable"; }
  finally { feeBusy = false; }
 }
 async void CheckAppUpdates(bool manual)
 {
  if(updateBusy)return;
  updateBusy=true; updateCheck.Enabled=false; updateStatus.Text="Checking…"; lastUpdateCheck=DateTime.UtcNow;
  try
  {
   var release=await Task.Run(delegate{return PmcUpdateTrust.Read();});
   // A malformed version string throws and lands in the catch. For example, a release of 1.3.0
   // against a running 1.2.9 marks an update as available.
   availableUpdate=new Version(release.Version)>Assembly.GetExecutingAssembly().GetName().Version?release:null;
   updateInstall.Enabled=availableUpdate!=null;
   updateStatus.Text=availableUpdate==null?"You're up to date.":"Version "+new Version(release.Version).ToString(3)+" is available.";
  }catch(Exception ex){updateStatus.Text=manual?ex.Message:"Could not check. Try again later.";}finally{updateBusy=false; updateCheck.Enabled=true;}
  // Installing without asking happens only on background checks, when nothing is mining and the
  // wallet is idle and closed.
  if(!manual && UpdatesEnabled && availableUpdate!=null && !live && !walletBusy && (wallet==null || !wallet.Running)) InstallAppUpdate(true);
 }
 async void InstallAppUpdate(bool automatic)
 {
  if(updateBusy || availableUpdate==null) return;
  if(live || walletBusy || wallet!=null && wallet.HasPendingSend || (automatic && wallet!=null && wallet.Running)) { updateStatus.Text="Stop mining and finish any pending wallet operation before updating."; return; }
  if(!automatic && MessageBox.Show(this,"Close the local wallet, install the update and restart Belterel? Your wallets and settings will be kept.","Update Belterel",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
  updateBusy=true; updateCheck.Enabled=updateInstall.Enabled=false; updateStatus.Text="Downloading verified update…";
  try
  {
   if(!automatic && wallet != null && wallet.Running)
   { walletBusy=true; try{ await Task.Run(new Action(CloseWallet)); if(appPin!=null)appPin.ClearSession(); pinAccessUntil=DateTime.MinValue; } finally{ walletBusy=false; } }
   var release=availableUpdate;
   string package=await Task.Run(delegate{return PmcUpdateTrust.Download(release);});
   // The conditions are checked again because state can change during the awaited download.
   if(automatic && !UpdatesEnabled) { updateStatus.Text="Update downloaded. Automatic updates are off."; return; }
   if(live || walletBusy || wallet!=null && wallet.Running) { updateStatus.Text="Update downloaded. Stop mining and close the wallet to continue.";return; }
   // The trailing separator is trimmed so that a backslash before the closing quote does not
   // escape it. The process id is passed to the installer, and this form then closes.
   var start=new ProcessStartInfo(package,"--apply-update \""+root.TrimEnd(Path.DirectorySeparatorChar)+"\" "+Process.GetCurrentProcess().Id);start.UseShellExecute=true;Process.Start(start);Close();
  }catch(Exception ex){updateStatus.Text=ex.Message;} finally{updateBusy=false;updateCheck.Enabled=true;updateInstall.Enabled=availableUpdate!=null;}
 }
}
