/*
 * Drives the VideoSource control against a camera named "Desk camera", attached through
 * SimulatedCamera with three capabilities and four adjustable properties. Each test gets a fresh
 * camera and a visible Form hosting the control, and Dispose closes the form and detaches the
 * camera. The helpers reach into the control's first child for its status label and the picture
 * box's context menu. Tests therefore act through the same menu items a user clicks, and Pump runs
 * the message loop so frames and UI updates are processed on the test thread. Parallelization is
 * off for the assembly, so attached cameras and open forms from different tests never overlap.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AForge.Video.DirectShow;
using telmeren.Hardware.Webcam.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace telmeren.Hardware.Webcam.Tests
{
    public class VideoSourceTests : IDisposable
    {
        /// <summary>
        /// The capabilities are 320x240 at 30 fps and 640x480 at both 30 and 15 fps. FrameSizes is
        /// expected to list each size once, and choosing 640x480 is expected to select the 15 fps
        /// entry.
        /// </summary>
        private readonly SimulatedCamera camera = SimulatedCamera.Attach("Desk camera",
            new VideoCapabilities(new Size(320, 240), 30), new VideoCapabilities(new Size(640, 480), 30), new VideoCapabilities(new Size(640, 480), 15));
        private readonly Form form = new Form();
        private readonly VideoSource source = new VideoSource();

        public VideoSourceTests()
        {
            // The first, second and fourth arguments act as minimum, maximum and default, as the
            // later checks show: the range minimum is -13 and Reset returns Exposure to -6.
            camera.CameraControl[CameraControlProperty.Exposure] = new SimulatedProperty(-13, -1, 1, -6);
            camera.CameraControl[CameraControlProperty.Focus] = new SimulatedProperty(0, 250, 5, 0);
            camera.ProcAmp[VideoProcAmpProperty.Brightness] = new SimulatedProperty(0, 255, 1, 128);
            camera.ProcAmp[VideoProcAmpProperty.Contrast] = new SimulatedProperty(0, 100, 1, 50);
            form.Controls.Add(source);
            // Showing the form creates the window handle that BeginInvoke in
            // DevicePropertiesMenuShowsThePropertyPage needs.
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
            // Runs after the form is disposed; ListsTheAttachedCameras has already detached the
            // camera once, and this second Detach is expected to be harmless.
            camera.Detach();
        }

        /// <summary>
        /// Single throws unless the first child holds exactly one Label, so a layout change
        /// surfaces here as a failure.
        /// </summary>
        private string Label => source.Controls[0].Controls.OfType<Label>().Single().Text;

        /// <summary>
        /// Finds a top-level context menu item by its text and returns its submenu; the cast throws
        /// if that item is not a ToolStripMenuItem.
        /// </summary>
        private ToolStripItemCollection Menu(string name) =>
            ((ToolStripMenuItem)source.Controls[0].Controls.OfType<PictureBox>().Single().ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == name)).DropDownItems;

        private static void Pump(int milliseconds)
        {
            // Busy-loops on DoEvents so queued frame and paint messages run on the test thread for
            // the given time.
            for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < milliseconds;)
                Application.DoEvents();
        }

        [Fact]
        public void ListsTheAttachedCameras()
        {
            Assert.Contains(VideoSource.ListDevices(), d => d.Name == "Desk camera" && d.MonikerString == camera.MonikerString);
            Assert.Contains("Desk camera|" + camera.MonikerString, VideoSource.ListDevicesPaths());
            // After Detach the same moniker must report not connected.
            Assert.True(VideoSource.IsConnected(camera.MonikerString));
            camera.Detach();
            Assert.False(VideoSource.IsConnected(camera.MonikerString));
        }

        [Fact]
        public void ChoosesACameraAndPaintsItsFrames()
        {
            Assert.Equal("(NO INPUT)", Label);
            // Index 0 picks the first listed device and fills DevicePath, and the label then shows
            // its name, its number and the first frame size, 320x240.
            source.DeviceNumber = 0;
            Assert.Equal(camera.MonikerString, source.DevicePath);
            Assert.StartsWith("DESK CAMERA\r\nDevice 0\r\n{WIDTH=320, HEIGHT=240}\r\nROTATE", Label);
            // The Device menu begins with "(none)" and then has one "index: name" item per device.
            Assert.Equal(new[] { "(none)", "0: Desk camera" }, Menu("Device").Cast<ToolStripItem>().Select(i => i.Text));

            source.Start();
            Pump(300);
            using (var shown = new Bitmap(source.Width, source.Height))
            {
                source.DrawToBitmap(shown, new Rectangle(0, 0, shown.Width, shown.Height));
                // Samples the blue channel near the bottom-right corner of the rendered control to
                // confirm that a frame was painted.
                Assert.Equal(160, shown.GetPixel(shown.Width - 5, shown.Height - 5).B);
            }
            source.Stop();
            Assert.False(source.Device.IsRunning);

            source.Start();
            var running = source.Device;
            // Choosing "(none)" while running must stop the old device, clear Device and restore
            // the no-input label.
            Menu("Device")[0].PerformClick();
            Assert.False(running.IsRunning);
            Assert.Null(source.Device);
            Assert.Equal("(NO INPUT)", Label);
            source.DevicePath = camera.MonikerString;
            // -1 clears the selection even after a path has been set.
            source.DeviceNumber = -1;
            Assert.Null(source.Device);
        }

        [Fact]
        public void CapturesAStillWhenStopped()
        {
            source.DevicePath = camera.MonikerString;
            // CaptureImage on a device that was never started returns one still at the first size
            // and leaves the device stopped.
            using (var still = source.CaptureImage())
                Assert.Equal(new Size(320, 240), still.Size);
            Assert.False(source.Device.IsRunning);
        }

        [Fact]
        public void ChangesFrameSizeAndRotation()
        {
            int changes = 0;
            // Exactly two SettingsChanged events are expected across the device, resolution,
            // rejected-size and flip changes below.
            source.SettingsChanged += (s, e) => changes++;
            source.DevicePath = camera.MonikerString;
            Assert.Equal(new[] { new Size(320, 240), new Size(640, 480) }, source.FrameSizes);

            // With AutoSizeControl on, the control follows the frame, so the 90-degree rotation
            // below turns 640x480 into a 480x640 control.
            source.AutoSizeControl = true;
            Menu("Resolution")[1].PerformClick();
            Assert.Equal(new Size(640, 480), source.FrameSize);
            Assert.Equal(15, source.Device.VideoResolution.AverageFrameRate);
            // A size the camera lacks throws and leaves FrameSize as it was.
            Assert.Throws<Exception>(() => source.FrameSize = new Size(1024, 768));
            Assert.Equal(new Size(640, 480), source.FrameSize);

            Menu("Flip").Cast<ToolStripItem>().Single(i => i.Text == "Rotate90FlipNone").PerformClick();
            Assert.Equal(RotateFlipType.Rotate90FlipNone, source.RotateFlip);
            Assert.Equal(new Size(480, 640), source.Size);
            // Settings is CRLF-separated key=value text beginning with Device, FrameSize and
            // RotateFlip.
            Assert.StartsWith("Device=" + camera.MonikerString + "\r\nFrameSize={Width=640, Height=480}\r\nRotateFlip=", source.Settings);
            Assert.Equal(2, changes);
        }

        [Fact]
        public void CameraSettingsReachTheCamera()
        {
            source.DevicePath = camera.MonikerString;
            // After switching Exposure to Manual, the camera still holds its default of -6.
            source.CameraSettings.Exposure.PropertyMode = CameraSettings.Property.Mode.Manual;
            Assert.Equal(-6, camera.CameraControl[CameraControlProperty.Exposure].Value);
            // Changes made through this read-back instance must still reach the camera.
            var settings = source.CameraSettings;
            settings.Exposure.Value = -3;
            Assert.Equal(-3, camera.CameraControl[CameraControlProperty.Exposure].Value);
            Assert.Equal(CameraSettings.Property.Mode.Manual, settings.Exposure.PropertyMode);
            Assert.Equal(-13, settings.Exposure.ValueRange.Min);
            settings.Focus.PropertyMode = CameraSettings.Property.Mode.Auto;
            Assert.True(camera.CameraControl[CameraControlProperty.Focus].Auto);

            // Reset restores every camera property to its default value in Auto mode, as the
            // string form shows.
            settings.Reset();
            Assert.Equal(-6, settings.Exposure.Value);
            Assert.Equal(CameraSettings.Property.Mode.Auto, settings.Exposure.PropertyMode);
            Assert.StartsWith("Exposure: -6 [Auto], Focus: 0 [Auto], ", settings.ToString());
        }

        [Fact]
        public void VideoProcessingSettingsReachTheCamera()
        {
            source.DevicePath = camera.MonikerString;
            source.VideoProcessingSettings.Brightness.PropertyMode = VideoProcessingSettings.Property.Mode.Manual;
            Assert.Equal(128, camera.ProcAmp[VideoProcAmpProperty.Brightness].Value);
            var settings = source.VideoProcessingSettings;
            settings.Brightness.Value = 200;
            Assert.Equal(200, camera.ProcAmp[VideoProcAmpProperty.Brightness].Value);
            Assert.Equal(255, settings.Brightness.ValueRange.Max);
            settings.Contrast.PropertyMode = VideoProcessingSettings.Property.Mode.Auto;
            Assert.Equal(VideoProcessingSettings.Property.Mode.Auto, settings.Contrast.PropertyMode);

            settings.Reset();
            Assert.Equal(128, settings.Brightness.Value);
            // Unlike the camera settings, Reset here is expected to leave Contrast in Manual even
            // though it was switched to Auto.
            Assert.Equal(VideoProcessingSettings.Property.Mode.Manual, settings.Contrast.PropertyMode);
            Assert.StartsWith("Contrast 50, Saturation 0, Hue 0, Brightness 128, ", settings.ToString());
        }

        [Fact]
        public void DevicePropertiesDialogEditsTheCamera()
        {
            source.DevicePath = camera.MonikerString;
            // Opens a DeviceProperties dialog with one row per property: two camera rows and two
            // processing rows for the four properties set up in the constructor.
            Menu("Settings").Cast<ToolStripItem>().Single(i => i.Text == "Camera settings").PerformClick();
            var dialog = Application.OpenForms.OfType<DeviceProperties>().Single();
            var groups = dialog.Controls.OfType<GroupBox>().ToArray();
            var cameraRows = groups.SelectMany(g => g.Controls.OfType<CameraPropertyControl>()).ToArray();
            var ampRows = groups.SelectMany(g => g.Controls.OfType<VideoProcAmpPropertyControl>()).ToArray();
            Assert.Equal(2, cameraRows.Length);
            Assert.Equal(2, ampRows.Length);

            // Moving the first camera row's track bar writes Exposure; ticking the first
            // processing row's check box sets Brightness to Auto, and ChangeControlValue still
            // writes its value.
            cameraRows[0].Controls.OfType<TrackBar>().Single().Value = -3;
            Assert.Equal(-3, camera.CameraControl[CameraControlProperty.Exposure].Value);
            ampRows[0].Controls.OfType<CheckBox>().Single().Checked = true;
            Assert.True(camera.ProcAmp[VideoProcAmpProperty.Brightness].Auto);
            ampRows[0].ChangeControlValue(10);
            Assert.Equal(10, camera.ProcAmp[VideoProcAmpProperty.Brightness].Value);

            // Reset to Defaults restores the default values and puts Exposure back into Auto.
            dialog.Controls.OfType<Button>().Single(b => b.Text == "Reset to Defaults").PerformClick();
            Assert.Equal(-6, camera.CameraControl[CameraControlProperty.Exposure].Value);
            Assert.True(camera.CameraControl[CameraControlProperty.Exposure].Auto);
            Assert.Equal(128, camera.ProcAmp[VideoProcAmpProperty.Brightness].Value);
            dialog.Close();
        }

        [Fact]
        public void DevicePropertiesMenuShowsThePropertyPage()
        {
            source.DevicePath = camera.MonikerString;
            string shown = null;
            // BeginInvoke queues this to run from the message loop while the page opened by the
            // click below is showing. It records the page's first control text and closes the
            // page, and only then does the click return and shown get checked.
            form.BeginInvoke(new Action(() =>
            {
                var page = Application.OpenForms.Cast<Form>().Single(f => f.Text == "Desk camera");
                shown = page.Controls[0].Text;
                page.Close();
            }));
            Menu("Settings").Cast<ToolStripItem>().Single(i => i.Text == "Device properties").PerformClick();
            Assert.Contains("Exposure: -6", shown);
        }
    }
}
