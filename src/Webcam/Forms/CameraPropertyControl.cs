/*
 * Specializes PropertyControl for camera-control properties by giving the base
 * CameraControlFlags.Auto and CameraControlFlags.Manual, as VideoProcAmpPropertyControl does with
 * its own flags.
 */
using AForge.Video.DirectShow;

namespace telmeren.Hardware.Webcam.Forms
{
    /// <summary>
    /// A DeviceProperties row for a camera-control property.
    /// </summary>
    public class CameraPropertyControl : PropertyControl<CameraControlProperty, CameraControlFlags, CameraPropertyControl>
    {
        /// <summary>
        /// Auto goes before Manual, in the same order as VideoProcAmpPropertyControl's constructor
        /// passes them.
        /// </summary>
        public CameraPropertyControl(CameraControlProperty property, Range range)
            : base(property, range, CameraControlFlags.Auto, CameraControlFlags.Manual)
        {
        }
    }
}
