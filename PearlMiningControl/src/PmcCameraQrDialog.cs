/*
 * Builds and reads QR codes for Pearl receiving addresses and lets the user scan one with a
 * webcam. PmcQrTools renders an address as a QR bitmap, decodes QR text from a bitmap, and splits
 * a payload into a network-checked address and an optional amount. The dialog lists video input
 * devices, starts the chosen one, and throttles incoming frames so that at most one decode runs at
 * a time and a new one starts no sooner than 400 ms after the last. Each decoded frame is handed
 * to the UI thread, which shows it as the preview and, when text was found, stores it in Payload
 * and closes with OK. Closing the form stops the camera and disposes the last preview image.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AForge.Video;
using AForge.Video.DirectShow;

public static class PmcQrTools
{
    /// <summary>
    /// Error-correction level H keeps the code readable with a logo covering its centre; each
    /// module is 10 pixels. When the logo file exists it is drawn at 14 percent of the image with a
    /// 6-pixel white border, then disposed, because GetGraphic returns a new bitmap. Without the
    /// file a plain code is returned.
    /// </summary>
    public static Bitmap Generate(string address, string logoPath)
    {
        using (var generator = new QRCoder.QRCodeGenerator())
        using (var data = generator.CreateQrCode(address, QRCoder.QRCodeGenerator.ECCLevel.H, false, false, QRCoder.QRCodeGenerator.EciMode.Default, -1))
        using (var code = new QRCoder.QRCode(data))
        {
            if (File.Exists(logoPath)) using (var logo = new Bitmap(logoPath)) return code.GetGraphic(10, Color.Black, Color.White, logo, 14, 6, true, Color.White);
            return code.GetGraphic(10, Color.Black, Color.White, true);
        }
    }
    public static string Decode(Bitmap image)
    {
        // The cast to long keeps the pixel product from overflowing int. A frame can pass both
        // side limits and still be rejected, e.g. 8000 x 6000 is 48 million pixels.
        if (image.Width > 12000 || image.Height > 12000 || (long)image.Width * image.Height > 40000000L)
            throw new InvalidDataException("Use a smaller QR image.");
        var reader = new ZXing.BarcodeReader { AutoRotate = true };
        reader.Options.TryHarder = true;
        reader.Options.PossibleFormats = new[] { ZXing.BarcodeFormat.QR_CODE };
        // Returns null instead of throwing when no QR code is found, so callers must check for
        // null.
        var result = reader.Decode(image);
        return result == null ? null : result.Text;
    }
    /// <summary>
    /// Accepts a bare address or one with a case-insensitive "pearl:" prefix, and rejects any other
    /// scheme or colon. A null payload becomes empty and then fails the address pattern. Only the
    /// "amount" query field is read; other fields are ignored, and a repeated amount overwrites the
    /// earlier one. Example: "pearl:prl1…?amount=1.5&amp;label=x" returns the address with amount
    /// 1.5.
    /// </summary>
    public static string Parse(string payload, string network, out decimal? amount)
    {
        amount = null;
        string value = (payload ?? "").Trim();
        if (value.StartsWith("pearl:", StringComparison.OrdinalIgnoreCase)) value = value.Substring(6);
        else if (value.Contains("://") || value.Contains(":")) throw new InvalidDataException("This QR is not a Pearl receiving address.");
        string[] parts = value.Split(new[]{'?'}, 2);
        string address = Uri.UnescapeDataString(parts[0]);
        // "mainnet" requires the prl1 prefix, and any other network value requires tprl1. The
        // pattern allows 20 to 120 lowercase letters or digits after the prefix, so an upper-case
        // address fails.
        if (!System.Text.RegularExpressions.Regex.IsMatch(address, network == "mainnet" ? "^prl1[a-z0-9]{20,120}$" : "^tprl1[a-z0-9]{20,120}$")) throw new InvalidDataException("This QR is not an address for the selected Pearl network.");
        if (parts.Length > 1) foreach (string field in parts[1].Split(new[]{'&'}))
        {
            string[] item = field.Split(new[]{'='}, 2);
            decimal parsed;
            if (item.Length == 2 && item[0] == "amount")
            {
                // AllowDecimalPoint rejects signs, exponents and group separators such as "-1" or
                // "1e3". The rounding test rejects more than eight decimals, e.g. "0.000000001".
                if (!decimal.TryParse(item[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out parsed) || parsed <= 0 || parsed > 100000000 || decimal.Round(parsed, 8) != parsed) throw new InvalidDataException("Invalid QR payment amount.");
                amount = parsed;
            }
        }
        return address;
    }
}
public sealed class PmcCameraQrDialog : Form
{
    private readonly PictureBox preview = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = PmcStyle.Paper };
    private readonly ComboBox devices = new ModernComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label feedback = new Label();
    private FilterInfoCollection cameras;
    private VideoCaptureDevice source;
    /// <summary>
    /// Set to 1 by CompareExchange while a frame is being decoded, and reset to 0 in the finally
    /// block.
    /// </summary>
    private int reading;
    private DateTime last = DateTime.MinValue;
    public string Payload;
    public PmcCameraQrDialog()
    {
        Text = "Scan a Pearl QR"; ClientSize = new Size(640, 530); StartPosition = FormStartPosition.CenterParent;
        BackColor = PmcStyle.Paper; Font = PmcTypography.Make(11, FontStyle.Regular); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        devices.SetBounds(24, 20, 390, 38); Controls.Add(devices);
        var start = new PmcButton{Text="Start camera",BackColor=PmcStyle.Green,ForeColor=Color.White,Bounds=new Rectangle(430,18,186,42)}; start.Click += delegate{ StartCamera(); }; Controls.Add(start);
        preview.SetBounds(24, 78, 592, 370); Controls.Add(preview);
        feedback.SetBounds(24,462,592,44); feedback.TextAlign=ContentAlignment.MiddleCenter; feedback.ForeColor=PmcStyle.Muted; feedback.Text="Camera frames stay on this PC."; Controls.Add(feedback);
        try
        {
            cameras = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            foreach (FilterInfo camera in cameras) devices.Items.Add(camera.Name);
            if (devices.Items.Count > 0) devices.SelectedIndex = 0; else {feedback.Text="No camera found. Upload a QR image instead."; start.Enabled=false;}
        }
        catch {feedback.Text="Camera access is unavailable. Check Windows camera permissions."; start.Enabled=false;}
        FormClosed += delegate{ StopCamera(); Image old=preview.Image; preview.Image=null; if(old!=null)old.Dispose(); };
    }
    private void StartCamera()
    {
        try
        {
            // Stopping first means a second click on the start button does not leave the previous
            // device running.
            StopCamera(); if(devices.SelectedIndex<0)return;
            source=new VideoCaptureDevice(cameras[devices.SelectedIndex].MonikerString);
            // Takes the first reported mode whose width is between 640 and 1280. If none matches,
            // the device keeps its default resolution.
            foreach(VideoCapabilities capability in source.VideoCapabilities)
            {
                if(capability.FrameSize.Width>=640 && capability.FrameSize.Width<=1280)
                {
                    source.VideoResolution=capability;
                    break;
                }
            }
            source.NewFrame+=Frame;
            // This event is raised off the UI thread, so the label is updated through BeginInvoke,
            // and only while the window handle still exists.
            source.VideoSourceError+=delegate
            {
                if (IsHandleCreated && !IsDisposed) BeginInvoke((Action)delegate
                {
                    feedback.Text="Camera unavailable. Check Windows permissions or choose another camera.";
                });
            };
            source.Start();
            feedback.Text="Hold a Pearl QR inside the camera view.";
        }
        catch {feedback.Text="Camera could not start. Upload a QR image instead.";}
    }
    private void Frame(object sender, NewFrameEventArgs e)
    {
        // Returns when less than 400 ms has passed since the last accepted frame, or when another
        // frame is still decoding.
        if ((DateTime.UtcNow-last).TotalMilliseconds<400 || Interlocked.CompareExchange(ref reading,1,0)!=0) return; last=DateTime.UtcNow;
        Bitmap sent = null;
        try
        {
            // The frame is cloned because the event's bitmap is not kept after the handler
            // returns; decoding then runs on the capture thread.
            sent=(Bitmap)e.Frame.Clone(); string result=PmcQrTools.Decode(sent);
            // Ownership moves to captured. Clearing sent keeps the catch block from disposing a
            // bitmap the UI thread will own.
            Bitmap captured=sent; sent=null;
            if(!IsHandleCreated || IsDisposed){captured.Dispose();return;}
            BeginInvoke((Action)delegate
            {
                // The form can close between posting and running this delegate, so disposal is
                // checked again on the UI thread.
                if(IsDisposed){captured.Dispose();return;}
                Image old=preview.Image; preview.Image=captured; if(old!=null)old.Dispose();
                // Close raises FormClosed, which stops the camera.
                if(result!=null){Payload=result;DialogResult=DialogResult.OK;Close();}
            });
        }catch{if(sent!=null)sent.Dispose();}finally{Interlocked.Exchange(ref reading,0);}
    }
    private void StopCamera()
    {
        // The field is cleared and the handler removed first, so no further frames reach Frame.
        VideoCaptureDevice video=source;source=null;if(video==null)return;video.NewFrame-=Frame;
        // Waits for the capture thread on a task for at most 2000 ms, then forces Stop. Errors
        // while stopping are ignored.
        try{video.SignalToStop();Task stop=Task.Run(delegate{video.WaitForStop();});
            if(!stop.Wait(2000))video.Stop();
        }catch{}
    }
}
