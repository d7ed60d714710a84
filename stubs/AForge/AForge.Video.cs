// Stand-in for the camera library AForge.Video / AForge.Video.DirectShow (not served on NuGet).
// A camera is the folder named by BELTEREL_CAMERA_DIR; its frames are the image files there, in name order, repeated.
// No folder: no camera, as on a PC without one.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

namespace AForge.Video
{
    /// <summary>
    /// A background thread reads the image list once at Start, in ordinal name order, and raises
    /// NewFrame about every 100 ms; an empty folder or any read failure ends it with one
    /// VideoSourceError.
    /// </summary>
    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Bitmap frame) { Frame = frame; }
        public Bitmap Frame { get; private set; }
    }
    public class VideoSourceErrorEventArgs : EventArgs
    {
        public VideoSourceErrorEventArgs(string description) { Description = description; }
        public string Description { get; private set; }
    }
    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);
    public delegate void VideoSourceErrorEventHandler(object sender, VideoSourceErrorEventArgs eventArgs);
}

namespace AForge.Video.DirectShow
{
    using AForge.Video;

    public static class FilterCategory { public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86"); }

    public class FilterInfo
    {
        public FilterInfo(string monikerString) { MonikerString = monikerString; Name = Path.GetFileName(monikerString.TrimEnd(Path.DirectorySeparatorChar)); }
        public string Name { get; private set; }
        public string MonikerString { get; private set; }
    }

    public class FilterInfoCollection : List<FilterInfo>
    {
        public FilterInfoCollection(Guid category)
        {
            string folder = Environment.GetEnvironmentVariable("BELTEREL_CAMERA_DIR");
            if (category == FilterCategory.VideoInputDevice && !string.IsNullOrEmpty(folder) && Directory.Exists(folder)) Add(new FilterInfo(folder));
        }
    }

    public class VideoCapabilities
    {
        public Size FrameSize { get; set; }
    }

    public class VideoCaptureDevice
    {
        readonly string folder;
        Thread thread;
        volatile bool stopping;
        public event NewFrameEventHandler NewFrame;
        public event VideoSourceErrorEventHandler VideoSourceError;
        public VideoCapabilities VideoResolution { get; set; }
        public VideoCaptureDevice(string monikerString) { folder = monikerString; }

        string[] Images()
        {
            return Directory.GetFiles(folder).Where(f => new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif" }.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        public VideoCapabilities[] VideoCapabilities
        {
            get { return Images().Select(f => { using (var image = Image.FromFile(f)) return new VideoCapabilities { FrameSize = image.Size }; }).ToArray(); }
        }

        public void Start()
        {
            stopping = false;
            thread = new Thread(Run) { IsBackground = true }; thread.Start();
        }

        void Run()
        {
            try
            {
                string[] images = Images();
                if (images.Length == 0) throw new IOException("The camera gives no frames.");
                for (int i = 0; !stopping; i = (i + 1) % images.Length)
                {
                    using (var frame = new Bitmap(images[i])) { var handler = NewFrame; if (handler != null) handler(this, new NewFrameEventArgs(frame)); }
                    Thread.Sleep(100);
                }
            }
            catch (Exception exception) { var handler = VideoSourceError; if (handler != null) handler(this, new VideoSourceErrorEventArgs(exception.Message)); }
        }

        public void SignalToStop() { stopping = true; }
        public void WaitForStop() { var running = thread; if (running != null) running.Join(); }
        /// <summary>
        /// Unlike the library's Stop, which ends the capture thread before it returns, this only
        /// raises the stop flag, so a frame already being delivered may still arrive afterwards.
        /// </summary>
        public void Stop() { stopping = true; }
    }
}
