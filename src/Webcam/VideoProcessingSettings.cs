/*
 * Wraps a DirectShow webcam's video processing amplifier settings (brightness, contrast, gain and
 * the like) so each can be read, written, reset to its default or switched between automatic and
 * manual control. Each named property returns a fresh nested Property bound to the shared
 * VideoCaptureDevice, and every read or write goes straight to the device, so no value is cached
 * between accesses. Reset and ToString work by chaining these device round-trips, one property at
 * a time.
 */
using System;
using AForge.Video.DirectShow;
using NLog;


namespace telmeren.Hardware.Webcam
{
    /// <summary>
    /// Only the device handle is stored here, so any number of these objects can point at the same
    /// camera without state drifting between them.
    /// </summary>
    public class VideoProcessingSettings
    {
        public VideoProcessingSettings(AForge.Video.DirectShow.VideoCaptureDevice webcam)
        {
            this.webcam = webcam;
        }

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private VideoCaptureDevice webcam;


        /// <summary>
        /// Every getter like this builds a new Property per access, so holding on to one only keeps
        /// the setting name and device, never a snapshot of the value.
        /// </summary>
        public Property BacklightCompensation
        {
            get { return new Property(VideoProcAmpProperty.BacklightCompensation, this.webcam); }
        }

        public Property Brightness
        {
            get { return new Property(VideoProcAmpProperty.Brightness, this.webcam); }
        }

        public Property ColorEnable
        {
            get { return new Property(VideoProcAmpProperty.ColorEnable, this.webcam); }
        }

        public Property Contrast
        {
            get { return new Property(VideoProcAmpProperty.Contrast, this.webcam); }
        }

        public Property Gain
        {
            get { return new Property(VideoProcAmpProperty.Gain, this.webcam); }
        }
        public Property Gamma
        {
            get { return new Property(VideoProcAmpProperty.Gamma, this.webcam); }
        }

        public Property Hue
        {
            get { return new Property(VideoProcAmpProperty.Hue, this.webcam); }
        }
        public Property Saturation
        {
            get { return new Property(VideoProcAmpProperty.Saturation, this.webcam); }
        }
        public Property Sharpness
        {
            get { return new Property(VideoProcAmpProperty.Sharpness, this.webcam); }
        }
        public Property WhiteBalance
        {
            get { return new Property(VideoProcAmpProperty.WhiteBalance, this.webcam); }
        }

        /// <summary>
        /// Each line reads the device's range for a setting and writes its default back; because
        /// the Value setter always sends Manual, every setting ends up in manual mode after a
        /// reset, even one that was on Auto.
        /// </summary>
        public void Reset()
        {
            _logger.Info("VideoProcessingSettings.Reset()");

            this.BacklightCompensation.Value = this.BacklightCompensation.ValueRange.Default;
            this.Brightness.Value = this.Brightness.ValueRange.Default;
            
            this.ColorEnable.Value = this.ColorEnable.ValueRange.Default;
            this.Contrast.Value = this.Contrast.ValueRange.Default;
            this.Gain.Value = this.Gain.ValueRange.Default;
            this.Gamma.Value = this.Gamma.ValueRange.Default;
            this.Hue.Value = this.Hue.ValueRange.Default;
            
            this.Saturation.Value = this.Saturation.ValueRange.Default;
            this.Sharpness.Value = this.Sharpness.ValueRange.Default;
            this.WhiteBalance.Value = this.WhiteBalance.ValueRange.Default;
        }

        /// <summary>
        /// Reports only six of the ten settings, and each one costs a separate device read, so the
        /// text reflects the camera at call time.
        /// </summary>
        public override string ToString()
        {
            return "Contrast " + this.Contrast.Value.ToString() + ", " +
                "Saturation " + this.Saturation.Value.ToString() + ", " + 
                "Hue " + this.Hue.Value.ToString() + ", " +
                "Brightness " + this.Brightness.Value.ToString() + ", " +
                "Gain " + this.Gain.Value.ToString() + ", " +
                "Gamma " + this.Gamma.Value.ToString();
        }

        /// <summary>
        /// One setting on one camera; the value and flag fields are just scratch space for the last
        /// device exchange, overwritten on every read.
        /// </summary>
        public class Property
        {
            private VideoProcAmpProperty property;
            private VideoCaptureDevice webcam;

            private int value;
            /// <summary>
            /// Starts as Manual but is replaced by the device's flags on the first read of Value or
            /// PropertyMode.
            /// </summary>
            private VideoProcAmpFlags flags = VideoProcAmpFlags.Manual;

            internal Property(VideoProcAmpProperty property, VideoCaptureDevice webcam)
            {
                this.property = property;
                this.webcam = webcam;
            }

            public int Value
            {
                get
                {
                    // Also refreshes the cached flags.
                    this.webcam.GetVideoProperty(this.property, out this.value,out flags);
                    return this.value;
                }
                set
                {
                    // Setting a value always switches the property to manual control, since an
                    // explicit value would otherwise be ignored under Auto.
                    this.value = value;
                    flags = VideoProcAmpFlags.Manual;
                    this.webcam.SetVideoProperty(this.property, this.value, flags);
                }
            }

            /// <summary>
            /// Queried from the device on every access; the flags it returns are discarded, so this
            /// never changes the cached mode.
            /// </summary>
            public Range ValueRange
            {
                get
                {
                    int minvalue = 0;
                    int maxvalue = 0;
                    int stepsize = 0;
                    int defaultvalue = 0;
                    VideoProcAmpFlags flags = VideoProcAmpFlags.Manual;
                    this.webcam.GetVideoPropertyRange(this.property, out minvalue, out maxvalue, out stepsize, out defaultvalue, out flags);

                    return new Range(minvalue, maxvalue, stepsize, defaultvalue);
                }
            }

            public Mode PropertyMode
            {
                get
                {
                    this.webcam.GetVideoProperty(this.property, out this.value, out this.flags);
                    return (Mode)this.flags;
                }
                set
                {
                    // The camera's current value is sent back with the new mode.
                    this.webcam.GetVideoProperty(this.property, out this.value, out this.flags);
                    this.flags = (VideoProcAmpFlags)value;
                    this.webcam.SetVideoProperty(this.property, this.value, this.flags);
                }
            }


            /// <summary>
            /// Values match the DirectShow flags so the casts in PropertyMode convert directly;
            /// None stands for flags equal to zero.
            /// </summary>
            public enum Mode
            {
                Auto=(int)VideoProcAmpFlags.Auto,
                Manual=(int)VideoProcAmpFlags.Manual,
                None=0
            }
        }

    }
}
