// Stand-in for AForge.Video.DirectShow (DirectShow needs Windows, and AForge is not served here): only the
// members src/Webcam calls, over simulated cameras (SimulatedCamera) that a test or example attaches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AForge.Video;

namespace AForge.Video.DirectShow
{
    public enum CameraControlProperty { Pan, Tilt, Roll, Zoom, Exposure, Iris, Focus }

    public enum CameraControlFlags { None = 0, Auto = 1, Manual = 2 }

    public enum VideoProcAmpProperty
    {
        Brightness, Contrast, Hue, Saturation, Sharpness, Gamma, ColorEnable, WhiteBalance, BacklightCompensation, Gain
    }

    public enum VideoProcAmpFlags { None = 0, Auto = 1, Manual = 2 }

    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860bb310-5d01-11d0-bd3b-00a0c911ce86");
    }

    public class FilterInfo
    {
        public FilterInfo(string monikerString)
        {
            MonikerString = monikerString;
            Name = SimulatedCamera.Find(monikerString)?.Name ?? string.Empty;
        }

        public string Name { get; }

        public string MonikerString { get; }
    }

    /// <summary>The cameras attached when it is made.</summary>
    public class FilterInfoCollection : IEnumerable
    {
        private readonly List<FilterInfo> filters;

        public FilterInfoCollection(Guid category)
        {
            lock (SimulatedCamera.Attached)
                filters = SimulatedCamera.Attached.Select(c => new FilterInfo(c.MonikerString)).ToList();
        }

        public int Count => filters.Count;

        public FilterInfo this[int index] => filters[index];

        public IEnumerator GetEnumerator() => filters.GetEnumerator();
    }

    public class VideoCapabilities
    {
        public VideoCapabilities(Size frameSize, int averageFrameRate)
        {
            FrameSize = frameSize;
            AverageFrameRate = averageFrameRate;
        }

        public Size FrameSize { get; }

        public int AverageFrameRate { get; }
    }

    /// <summary>A property a camera supports: its range and default, and the value and mode it holds.</summary>
    public class SimulatedProperty
    {
        public SimulatedProperty(int min, int max, int step, int defaultValue)
        {
            Min = min;
            Max = max;
            Step = step;
            Default = Value = defaultValue;
        }

        public int Min { get; }
        public int Max { get; }
        public int Step { get; }
        public int Default { get; }
        public int Value { get; set; }
        public bool Auto { get; set; }
    }

    public class SimulatedCamera
    {
        internal static readonly List<SimulatedCamera> Attached = new List<SimulatedCamera>();
        private static int attachedCount;

        private SimulatedCamera(string name, VideoCapabilities[] capabilities)
        {
            Name = name;
            MonikerString = @"@device:sim:\\camera#" + Interlocked.Increment(ref attachedCount);
            Capabilities = capabilities;
        }

        public string Name { get; }
        public string MonikerString { get; }
        public VideoCapabilities[] Capabilities { get; }
        public Dictionary<CameraControlProperty, SimulatedProperty> CameraControl { get; } = new Dictionary<CameraControlProperty, SimulatedProperty>();
        public Dictionary<VideoProcAmpProperty, SimulatedProperty> ProcAmp { get; } = new Dictionary<VideoProcAmpProperty, SimulatedProperty>();

        public static SimulatedCamera Attach(string name, params VideoCapabilities[] capabilities)
        {
            var camera = new SimulatedCamera(name, capabilities);
            lock (Attached)
                Attached.Add(camera);
            return camera;
        }

        public void Detach()
        {
            lock (Attached)
                Attached.Remove(this);
        }

        internal static SimulatedCamera Find(string monikerString)
        {
            lock (Attached)
                return Attached.Find(c => c.MonikerString == monikerString);
        }
    }

    public class VideoCaptureDevice
    {
        private readonly SimulatedCamera camera;
        private Thread thread;
        private volatile bool stopping;

        public VideoCaptureDevice(string deviceMoniker)
        {
            Source = deviceMoniker;
            camera = SimulatedCamera.Find(deviceMoniker);
        }

        public event NewFrameEventHandler NewFrame;

        public string Source { get; }

        public VideoCapabilities[] VideoCapabilities => camera?.Capabilities ?? new VideoCapabilities[0];

        /// <summary>
        /// This is always empty in this stub, while AForge reports the snapshot sizes the device
        /// offers.
        /// </summary>
        public VideoCapabilities[] SnapshotCapabilities => new VideoCapabilities[0];

        public VideoCapabilities VideoResolution { get; set; }

        public bool IsRunning => thread != null && thread.IsAlive;

        public void Start()
        {
            if (IsRunning || camera == null)
                return;
            stopping = false;
            thread = new Thread(Capture) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            stopping = true;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }

        /// <summary>Raises NewFrame at the capability's rate with a picture that changes from frame to frame.</summary>
        private void Capture()
        {
            var capability = VideoResolution ?? camera.Capabilities[0];
            for (int frame = 0; !stopping; frame++)
            {
                using (var bitmap = new Bitmap(capability.FrameSize.Width, capability.FrameSize.Height))
                {
                    using (var g = Graphics.FromImage(bitmap))
                    {
                        g.Clear(Color.FromArgb(frame * 7 % 256, 96, 160));
                        g.FillRectangle(Brushes.White, frame * 4 % bitmap.Width, 0, 8, bitmap.Height);
                    }
                    NewFrame?.Invoke(this, new NewFrameEventArgs(bitmap));
                }
                Thread.Sleep(1000 / capability.AverageFrameRate);
            }
        }

        public bool GetCameraPropertyRange(CameraControlProperty property, out int minValue, out int maxValue, out int stepSize, out int defaultValue, out CameraControlFlags controlFlags)
        {
            camera.CameraControl.TryGetValue(property, out var p);
            // This stub reports both Auto and Manual for every property, found or not, while
            // AForge returns the flags the device gives for that property. The same holds for
            // GetVideoPropertyRange.
            controlFlags = CameraControlFlags.Auto | CameraControlFlags.Manual;
            return Range(p, out minValue, out maxValue, out stepSize, out defaultValue);
        }

        public bool GetCameraProperty(CameraControlProperty property, out int value, out CameraControlFlags controlFlags)
        {
            bool found = camera.CameraControl.TryGetValue(property, out var p);
            controlFlags = p != null && p.Auto ? CameraControlFlags.Auto : CameraControlFlags.Manual;
            value = p?.Value ?? 0;
            return found;
        }

        public bool SetCameraProperty(CameraControlProperty property, int value, CameraControlFlags controlFlags)
        {
            camera.CameraControl.TryGetValue(property, out var p);
            return Set(p, value, controlFlags == CameraControlFlags.Auto);
        }

        public bool GetVideoPropertyRange(VideoProcAmpProperty property, out int minValue, out int maxValue, out int stepSize, out int defaultValue, out VideoProcAmpFlags controlFlags)
        {
            camera.ProcAmp.TryGetValue(property, out var p);
            controlFlags = VideoProcAmpFlags.Auto | VideoProcAmpFlags.Manual;
            return Range(p, out minValue, out maxValue, out stepSize, out defaultValue);
        }

        public bool GetVideoProperty(VideoProcAmpProperty property, out int value, out VideoProcAmpFlags controlFlags)
        {
            bool found = camera.ProcAmp.TryGetValue(property, out var p);
            controlFlags = p != null && p.Auto ? VideoProcAmpFlags.Auto : VideoProcAmpFlags.Manual;
            value = p?.Value ?? 0;
            return found;
        }

        public bool SetVideoProperty(VideoProcAmpProperty property, int value, VideoProcAmpFlags controlFlags)
        {
            camera.ProcAmp.TryGetValue(property, out var p);
            return Set(p, value, controlFlags == VideoProcAmpFlags.Auto);
        }

        private static bool Range(SimulatedProperty p, out int min, out int max, out int step, out int defaultValue)
        {
            min = p?.Min ?? 0;
            max = p?.Max ?? 0;
            step = p?.Step ?? 0;
            defaultValue = p?.Default ?? 0;
            return p != null;
        }

        /// <summary>In Auto mode the camera keeps its value; a manual value is kept within the range.</summary>
        private static bool Set(SimulatedProperty p, int value, bool auto)
        {
            if (p == null)
                return false;
            p.Auto = auto;
            if (!auto)
                p.Value = Math.Max(p.Min, Math.Min(p.Max, value));
            return true;
        }

        /// <summary>A plain modal window, titled with the camera's name, listing its property values.</summary>
        public void DisplayPropertyPage(IntPtr parentWindow)
        {
            // AForge opens the device driver's own property pages here. This stub shows only a
            // read-only list of the simulated values.
            var lines = camera.CameraControl.Select(p => p.Key + ": " + p.Value.Value + (p.Value.Auto ? " (auto)" : ""))
                .Concat(camera.ProcAmp.Select(p => p.Key + ": " + p.Value.Value + (p.Value.Auto ? " (auto)" : "")));
            using (var page = new Form { Text = camera.Name, Width = 300, Height = 300 })
            {
                page.Controls.Add(new Label { Text = string.Join(Environment.NewLine, lines), Dock = DockStyle.Fill });
                page.ShowDialog(Control.FromHandle(parentWindow));
            }
        }
    }
}
