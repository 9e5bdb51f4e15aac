/*
 * Exposes a capture device's camera controls (exposure, focus, iris, pan, roll, tilt, zoom) as
 * Property objects bound to one CameraControlProperty and the device. Each Property reads and
 * writes straight through the device's get, set and range calls, so no setting is cached at this
 * level. Reset writes each control's device-reported default, and ToString queries every value and
 * mode live.
 */
using AForge.Video;
using AForge.Video.DirectShow;
using System;
using System.Drawing.Imaging;
using WebCamera = AForge.Video.DirectShow.VideoCaptureDevice;

namespace telmeren.Hardware.Webcam
{
    public class CameraSettings
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each access builds a new Property, so the val and mode fields cached in one instance are
        /// never seen through a later access.
        /// </summary>
        public Property Exposure
        {
            get { return new Property(CameraControlProperty.Exposure, webcam); }
        }
        public Property Focus
        {
            get { return new Property(CameraControlProperty.Focus, webcam); }
        }
        public Property Iris
        {
            get { return new Property(CameraControlProperty.Iris, webcam); }
        }
        public Property Pan
        {
            get { return new Property(CameraControlProperty.Pan, webcam); }
        }
        public Property Roll
        {
            get { return new Property(CameraControlProperty.Roll, webcam); }
        }
        public Property Tilt
        {
            get { return new Property(CameraControlProperty.Tilt, webcam); }
        }
        public Property Zoom
        {
            get { return new Property(CameraControlProperty.Zoom, webcam); }
        }

        VideoCaptureDevice webcam;

        public CameraSettings(VideoCaptureDevice webcam)
        {
            this.webcam = webcam;
        }

        /// <summary>
        /// Resets all camera settings to factory defaults and sets all modes to Automatic
        /// </summary>
        public void Reset()
        {
            logger.Info("Resetting camera settings to factory programmed defaults");

            // The Value setter always writes with the Manual flag, so the mode has to be set to
            // Auto after the value; in the other order exposure and focus would end up manual.
            Exposure.Value = Exposure.ValueRange.Default;
            Exposure.PropertyMode = Property.Mode.Auto;
            Focus.Value = Focus.ValueRange.Default;
            Focus.PropertyMode = Property.Mode.Auto;
            // Iris, pan, roll, tilt and zoom only get their default value here, written with the
            // Manual flag by the Value setter; no mode call follows for them.
            Iris.Value = Iris.ValueRange.Default;
            Pan.Value = Pan.ValueRange.Default;
            Roll.Value = Roll.ValueRange.Default;
            Tilt.Value = Tilt.ValueRange.Default;
            Zoom.Value = Zoom.ValueRange.Default;
        }

        public override string ToString()
        {
            // Every Value and PropertyMode read is a separate device query, so one call makes
            // fourteen reads.
            string str = $"Exposure: {Exposure.Value.ToString()} [{Exposure.PropertyMode.ToString()}], ";
            str += $"Focus: {Focus.Value.ToString()} [{Focus.PropertyMode.ToString()}], ";
            str += $"Iris: {Iris.Value.ToString()} [{Iris.PropertyMode.ToString()}], ";
            str += $"Pan: {Pan.Value.ToString()} [{Pan.PropertyMode.ToString()}], ";
            str += $"Roll: {Roll.Value.ToString()} [{Roll.PropertyMode.ToString()}], ";
            str += $"Tilt: {Tilt.Value.ToString()} [{Tilt.PropertyMode.ToString()}], ";
            str += $"Zoom: {Zoom.Value.ToString()} [{Zoom.PropertyMode.ToString()}]";

            return str;
        }

        /// <summary>
        /// Encapsulates all of the properties and methods of a camera setting
        /// </summary>
        public class Property
        {
            CameraControlProperty prop;

            VideoCaptureDevice webcam;
            /// <summary>
            /// Last value read or set through this same instance.
            /// </summary>
            int val;
            /// <summary>
            /// Starts as Auto, but each PropertyMode get or set overwrites it with the flags the
            /// device reports.
            /// </summary>
            CameraControlFlags mode = CameraControlFlags.Auto;

            internal Property(CameraControlProperty p , VideoCaptureDevice camera)
            {
                prop = p;
                webcam = camera;
            }

            /// <summary>
            /// Gets or sets the current value of this property
            /// </summary>
            public int Value
            {
                get
                {
                    CameraControlFlags flags;
                    // Reads the current value from the device and keeps it in val; the returned
                    // flags are dropped.
                    webcam.GetCameraProperty(prop, out val, out flags);
                    return val;
                }
                set
                {
                    val = value;
                    // The write always carries the Manual flag, so assigning a value takes the
                    // control out of automatic mode.
                    webcam.SetCameraProperty(prop, value, CameraControlFlags.Manual);
                }
            }
            /// <summary>
            /// Gets information about the range of values that this property may take
            /// </summary>
            public Range ValueRange
            {
                get
                {
                    int min, max, step, def;
                    CameraControlFlags flags;

                    // Only the numbers are kept; the flags from the range query are discarded.
                    webcam.GetCameraPropertyRange(prop, out min, out max, out step, out def, out flags);

                    return new Range(min, max, step, def);
                }
            }
            /// <summary>
            /// Gets or sets the current mode that this property's value is in.
            /// </summary>
            public Mode PropertyMode
            {
                get
                {
                    int iVal;
                    // The device's flags are stored in mode and cast to Mode; Mode mirrors the
                    // flag numbers, so the cast keeps the value.
                    webcam.GetCameraProperty(prop, out iVal, out mode);
                    return (Mode)mode;
                }
                set
                {
                    // The camera's current value is written back with the new mode.
                    webcam.GetCameraProperty(prop, out val, out mode);
                    // Mode values equal the flag numbers, so the cast passes them unchanged; None
                    // becomes flags 0.
                    mode = (CameraControlFlags)value;
                    webcam.SetCameraProperty(prop, val, mode);
                }
            }

            /// <summary>
            /// ValueRange returns this nested type, not the namespace-level Range, even though both
            /// have the same fields.
            /// </summary>
            public struct Range
            {
                public int Min;
                public int Max;
                public int Step;
                public int Default;

                public Range(int min, int max, int step, int def)
                {
                    this.Min = min;
                    this.Max = max;
                    this.Step = step;
                    this.Default = def;
                }
            }
            /// <summary>
            /// Auto and Manual take their numbers from CameraControlFlags so casts in both
            /// directions keep the value; None is 0, meaning no flag set.
            /// </summary>
            public enum Mode
            {
                None = 0,
                Auto = (int)CameraControlFlags.Auto,
                Manual = (int)CameraControlFlags.Manual,
            }
        }
    }
    /// <summary>
    /// Namespace-level range with the same layout as Property.Range; ValueRange does not use it.
    /// </summary>
    public struct Range
    {
        public int Min;
        public int Max;
        public int Step;
        public int Default;

        public Range(int min, int max, int step, int def)
        {
            this.Min = min;
            this.Max = max;
            this.Step = step;
            this.Default = def;
        }
    }
}
