using System.Drawing;
using AForge.Video.DirectShow;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace telmeren.Hardware.Webcam.Tests
{
    public class VideoSourceTests
    {
        [Fact]
        public void ListsTheAttachedCameras()
        {
            var camera = SimulatedCamera.Attach("Desk camera", new VideoCapabilities(new Size(320, 240), 30));
            try
            {
                Assert.Contains(VideoSource.ListDevices(), d => d.Name == "Desk camera" && d.MonikerString == camera.MonikerString);
                Assert.Contains("Desk camera|" + camera.MonikerString, VideoSource.ListDevicesPaths());
                Assert.True(VideoSource.IsConnected(camera.MonikerString));
            }
            finally
            {
                camera.Detach();
            }
            Assert.False(VideoSource.IsConnected(camera.MonikerString));
        }
    }
}
