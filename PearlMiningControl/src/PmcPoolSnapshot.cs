/*
 * Fetches balance, worker and payout statistics for one Pearl address and folds them into a
 * PmcPoolSnapshot. PmcPoolClient keeps one cached snapshot per address behind a lock. Calls within
 * a minute reuse that snapshot, and payout statistics are refetched only every five minutes. After
 * a failure the old values come back marked with an error, and the next attempt waits two minutes.
 * PmcProgressBar draws a rounded bar filled to a percentage.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Drawing.Drawing2D; using System.Globalization; using System.IO; using System.Net; using System.Diagnostics; using System.IO; using System.Net; using System.Web.Script.Serialization; using System.Text; using System.Text.RegularExpressions; using System.Threading.Tasks; using System.Windows.Forms;

// Bounded read-only client for Kryptex’s public native-PRL pool API.
public sealed class PmcPoolSnapshot {
    /// <summary>
    /// Error is null on a successful fetch. On failure it is set on the cached snapshot, whose
    /// other values are then stale.
    /// </summary>
    public string Address,Error;
    public DateTime UpdatedUtc,RewardsUpdatedUtc;
    /// <summary>
    /// Null means the field was missing, not numeric, infinite, NaN or negative.
    /// </summary>
    public double? Confirmed,Unconfirmed,Threshold,ReachedPercent,Paid,Week,Month,Hashrate30m;
    /// <summary>
    /// Workers counts every worker entry, while Online counts only those with status "online".
    /// </summary>
    public int Workers,Online;
}
public sealed class PmcPoolClient {
    /// <summary>
    /// All mutable state is touched only inside lock(sync). The address field names the wallet the
    /// cache belongs to, nextAttempt the earliest time for a new request, and lastRewards when
    /// payout stats were last fetched.
    /// </summary>
    readonly Func<string,Dictionary<string,object>> read;PmcPoolSnapshot cached;DateTime nextAttempt=DateTime.MinValue;DateTime lastRewards=DateTime.MinValue;string address="";readonly object sync=new object();
    public PmcPoolClient(Func<string,Dictionary<string,object>> reader=null){read=reader??ReadHttps;}
    static Dictionary<string,object> ReadHttps(string path){
        // Sets the TLS choice for the whole process, not just this request.
        ServicePointManager.SecurityProtocol=SecurityProtocolType.SystemDefault;
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create("https://pool.kryptex.com/prl/"+path);request.Method="GET";request.AllowAutoRedirect=false;request.Timeout=10000;request.ReadWriteTimeout=10000;request.Proxy=null;
        using(WebResponse response=request.GetResponse()){
            // Rejects an advertised body over 1 MiB. An unknown length of -1 passes and is bounded
            // by the loop below, which counts characters as it reads.
            if(response.ContentLength>1048576)throw new InvalidDataException();
            StringBuilder body=new StringBuilder();using(StreamReader reader=new StreamReader(response.GetResponseStream())){char[] buffer=new char[4096];int count;while((count=reader.Read(buffer,0,buffer.Length))>0){if(body.Length+count>1048576)throw new InvalidDataException();body.Append(buffer,0,count);}}
            return new JavaScriptSerializer{MaxJsonLength=1048576}.Deserialize<Dictionary<string,object>>(body.ToString());
        }
    }
    /// <summary>
    /// Never throws: bad or negative values become null, so one odd field does not discard the
    /// whole snapshot.
    /// </summary>
    static double? Number(Dictionary<string,object> data,string key){double value;if(data==null||!data.ContainsKey(key)||data[key]==null||!double.TryParse(Convert.ToString(data[key],CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out value)||double.IsNaN(value)||double.IsInfinity(value)||value<0)return null;return value;}
    /// <summary>Returns strictly read-only account data, cached for 60 seconds and rate-limited to once per minute.</summary>
    public PmcPoolSnapshot Fetch(string wallet){
        lock(sync){
            // An invalid wallet returns an error snapshot without touching the cache or the
            // throttle.
            if(!Regex.IsMatch(wallet??"","^prl1[a-z0-9]{20,100}$"))return new PmcPoolSnapshot{Error="Set a valid Pearl payout address."};
            // Switching wallets discards the cache and both timers, so the new address is fetched
            // at once.
            if(address!=wallet){address=wallet;cached=null;nextAttempt=lastRewards=DateTime.MinValue;}
            // A cached snapshot, including a failed one, is returned unchanged until nextAttempt.
            if(DateTime.UtcNow<nextAttempt&&cached!=null)return cached;
            // Set before the requests, so a slow or failing fetch still counts toward the
            // throttle.
            nextAttempt=DateTime.UtcNow.AddSeconds(60);
            try{
                Task<Dictionary<string,object>> balanceRequest=Task.Run(()=>read("api/v1/miner/balance/"+Uri.EscapeDataString(wallet)));
                Task<Dictionary<string,object>> poolRequest=Task.Run(()=>read("api/v3/miner/workers/"+Uri.EscapeDataString(wallet)));
                // Payout stats are fetched when there is no cache or at least five minutes have
                // passed since the last fetch. Otherwise they are copied from the cache, which is
                // non-null in that case.
                bool wantRewards=cached==null||(DateTime.UtcNow-lastRewards).TotalMinutes>=5;
                Task<Dictionary<string,object>> rewardRequest=wantRewards?Task.Run(()=>read("api/v1/miner/payouts/"+Uri.EscapeDataString(wallet)+"/stats")):null;
                // The requests run in parallel. If any of them throws, WaitAll raises an
                // AggregateException that the catch handles.
                Task.WaitAll(rewardRequest==null?new Task[]{balanceRequest,poolRequest}:new Task[]{balanceRequest,poolRequest,rewardRequest});
                var balance=balanceRequest.Result;var snapshot=new PmcPoolSnapshot{Address=wallet,UpdatedUtc=DateTime.UtcNow,Confirmed=Number(balance,"confirmed"),Unconfirmed=Number(balance,"unconfirmed"),Threshold=Number(balance,"threshold"),ReachedPercent=Number(balance,"reached_pct")};
                double rate=0;bool seen=false;object workers;var workerView=poolRequest.Result;
                // Entries that are not JSON objects are skipped. A missing or non-list results
                // field leaves zero workers.
                if(workerView.TryGetValue("results",out workers)&&workers is System.Collections.IEnumerable)foreach(object candidate in (System.Collections.IEnumerable)workers){var worker=candidate as Dictionary<string,object>;if(worker==null)continue;snapshot.Workers++;object status;if(worker.TryGetValue("status",out status)&&Convert.ToString(status)=="online")snapshot.Online++;double? value=Number(worker,"avg_hashrate_30m");if(value!=null){rate+=value.Value;seen=true;}}
                // The summed 30-minute averages are divided by 10^12, so 400e9 and 600e9 give 1.0.
                // When no worker reports a rate the value is null rather than 0.
                snapshot.Hashrate30m=seen?(double?)(rate/1000000000000d):null;
                if(rewardRequest!=null){
                    var rewards=rewardRequest.Result;
                    // A missing reward object makes Week and Month null through Number's null
                    // check.
                    snapshot.Paid=Number(rewards,"paid");object reward;var totals=rewards.TryGetValue("reward",out reward)?reward as Dictionary<string,object>:null;snapshot.Week=Number(totals,"week");snapshot.Month=Number(totals,"month");
                    lastRewards=DateTime.UtcNow;snapshot.RewardsUpdatedUtc=lastRewards;
                } else {
                    snapshot.Paid=cached.Paid;snapshot.Week=cached.Week;snapshot.Month=cached.Month;snapshot.RewardsUpdatedUtc=cached.RewardsUpdatedUtc;
                }
                cached=snapshot;
                return snapshot;
            }catch{
                // Failures back off for 120 seconds instead of 60.
                nextAttempt=DateTime.UtcNow.AddSeconds(120);
                // With no earlier data, an address-only snapshot is cached, so the error is
                // returned and throttled like a normal result.
                if(cached==null)cached=new PmcPoolSnapshot{Address=wallet};
                cached.Error="Kryptex is unavailable. Retrying in two minutes; any previous values are stale.";
                return cached;
            }
        }
    }
}
public sealed class PmcProgressBar:Control{
    /// <summary>
    /// Changing Percent does not repaint; the owner has to invalidate the control.
    /// </summary>
    public double Percent;
    public PmcProgressBar(){Height=10;SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}
    protected override void OnPaint(PaintEventArgs e){
        // Clears to the parent's back colour so the corners outside the rounded track blend in.
        e.Graphics.Clear(Parent==null?PmcStyle.Paper:Parent.BackColor);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
        using(var track=PmcStyle.Round(new RectangleF(0,0,Width,Height),5))using(var fill=new SolidBrush(Color.FromArgb(226,226,232)))e.Graphics.FillPath(fill,track);
        // Percent is clamped to 0–100 before scaling, so Width 200 and Percent 37.5 give 75
        // pixels. NaN stays NaN, so the width > 0 check skips the fill.
        float width=(float)(Width*Math.Max(0,Math.Min(100,Percent))/100);
        if(width>0)using(var bar=PmcStyle.Round(new RectangleF(0,0,width,Height),5))using(var fill=new SolidBrush(PmcStyle.Green))e.Graphics.FillPath(fill,bar);
    }
}
