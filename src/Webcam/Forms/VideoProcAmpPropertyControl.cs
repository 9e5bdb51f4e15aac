using AForge.Video.DirectShow;

namespace telmeren.Hardware.Webcam.Forms
{
    /// <summary>
    /// A DeviceProperties row for a video proc amp property.
    /// </summary>
    public class VideoProcAmpPropertyControl : PropertyControl<VideoProcAmpProperty, VideoProcAmpFlags, VideoProcAmpPropertyControl>
    {
        public VideoProcAmpPropertyControl(VideoProcAmpProperty property, Range range)
            : base(property, range, VideoProcAmpFlags.Auto, VideoProcAmpFlags.Manual)
        {
        }
    }
}
