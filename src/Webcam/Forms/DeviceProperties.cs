/*
 * Builds a dialog for reading and changing a DirectShow capture device's camera-control and
 * video-proc-amp settings. The constructor takes the device from the given VideoSource. It adds
 * one property control for each property whose range the device reports, stacks the controls in
 * two group boxes, and resizes the boxes, buttons and form to fit. Each control's callbacks write
 * value or mode changes straight to the device, or re-read the device's value into the control.
 * The defaults button pushes each control's default value and sets the source's exposure mode to
 * Auto.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using AForge.Video.DirectShow;

namespace telmeren.Hardware.Webcam.Forms
{
    /// <summary>
    /// Commonly used for behind the scenes device tweaking.
    /// </summary>
    public class DeviceProperties : Form
    {
        /// <summary>
        /// Kept so the defaults button can reach the source's CameraSettings, which the capture
        /// device itself does not expose here.
        /// </summary>
        private VideoSource source;
        /// <summary>
        /// The capture device that every read and write in this form goes through.
        /// </summary>
        private VideoCaptureDevice vdevice;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceProperties" /> class.
        /// </summary>
        /// <param name="source">The source.</param>
        public DeviceProperties(VideoSource source)
        {
            // Must run first, because the two property builders add controls to the group boxes it
            // creates.
            InitializeComponent();
            this.source = source;
            vdevice = source.Device;
            GetCameraControlProperties();
            GetVideoProcAmpProperties();
            // Depends on gbCam's final height, so it has to follow GetCameraControlProperties,
            // which grows that box.
            gbAmp.Top = gbCam.Top + gbCam.Height + 10;

            // The three buttons share one row 10 pixels below the amp box, and the form height is
            // then set 30 pixels below that row.
            btnDefaults.Top = btnOk.Top = btnCancel.Top = gbAmp.Top + gbAmp.Height + 10;
            Height = btnOk.Top + btnOk.Height + 30;
        }

        private void btnDefaults_Press(object sender, System.EventArgs e)
        {
            // Only controls whose exact type is CameraPropertyControl are reset, so the header
            // labels in the box are skipped.
            foreach (Control ctrl in gbCam.Controls)
            {
                if (ctrl.GetType() == typeof (CameraPropertyControl))
                {
                    var campropctrl = ((CameraPropertyControl) ctrl);
                    campropctrl.ChangeControlValue(campropctrl.GetDefault());
                }
            }
            // Runs after the camera loop, so exposure ends in Auto mode even though its control
            // was just given its default value.
            this.source.CameraSettings.Exposure.PropertyMode = CameraSettings.Property.Mode.Auto;
            foreach (Control ctrl in gbAmp.Controls)
            {
                if (ctrl.GetType() == typeof (VideoProcAmpPropertyControl))
                {
                    var videopropctrl = ((VideoProcAmpPropertyControl) ctrl);
                    videopropctrl.ChangeControlValue(videopropctrl.GetDefault());
                }
            }
        }

        /// <summary>
        /// Initializes controls for changing camera properties
        /// </summary>
        private void GetCameraControlProperties()
        {
            CameraPropertyControl ctrl;
            int iTop = 0;


            // Walks every CameraControlProperty value. Properties for which GetCameraPropertyRange
            // returns false get no control, so the box lists only what the device reports.
            foreach (CameraControlProperty prop in System.Enum.GetValues(typeof (CameraControlProperty)))
            {
                int value = 0, min = 0, max = 0, delta = 0;

                var flags = CameraControlFlags.Manual;
                if (
                    vdevice.GetCameraPropertyRange(prop, out min,
                        out max, out delta, out value,
                        out flags))
                {

                    ctrl = new CameraPropertyControl(prop, new Range(min, max, delta, value));
                    // Mode is first taken from the range call's flags, then replaced by the flags
                    // from the current reading below.
                    ctrl.ChangeControlMode((flags & CameraControlFlags.Auto) != 0);
                    // iTop counts the controls already added. For a control 30 pixels high, the
                    // first sits at y 35 and the second at 33·1+35 = 68, which keeps them below
                    // the header labels at y 18.
                    ctrl.Location = new Point(3, (ctrl.Height + 3)*iTop++ + 35);
                    // Overwrites the value the range call returned, which went only into Range, so
                    // the control shows the device's current setting.
                    vdevice.GetCameraProperty(prop, out value, out flags);
                    ctrl.ChangeControlValue(value);
                    ctrl.ChangeControlMode((flags & CameraControlFlags.Auto) != 0);
                    ctrl.AddControlValueChangedCallback(this.DeviceProperties_CameraPropertyControlValueChanged);
                    ctrl.AddControlValueChangeCallback(this.DeviceProperties_CameraPropertyControlValueChange);
                    ctrl.AddControlModeChangeCallback(this.DeviceProperties_CameraPropertyControlModeChange);
                    gbCam.Controls.Add(ctrl);
                    // Grows after each added control to 10 pixels below the last one. If no
                    // property is supported, the box keeps its designer height of 37.
                    gbCam.Height = ctrl.Top + ctrl.Height + 10;
                }
            }
        }

        /// <summary>
        /// Initializes controls for changing video proc amp properties
        /// </summary>
        private void GetVideoProcAmpProperties()
        {
            VideoProcAmpPropertyControl ctrl;
            int iTop = 0;

            // Same steps as the camera loop, applied to VideoProcAmpProperty through the
            // video-property calls.
            foreach (VideoProcAmpProperty prop in System.Enum.GetValues(typeof (VideoProcAmpProperty)))
            {
                int value = 0, min = 0, max = 0, delta = 0;

                var flags = VideoProcAmpFlags.Manual;
                if (
                    vdevice.GetVideoPropertyRange(prop, out min,
                        out max, out delta, out value,
                        out flags))
                {

                    ctrl = new VideoProcAmpPropertyControl(prop, new Range(min, max, delta, value));
                    ctrl.ChangeControlMode((flags & VideoProcAmpFlags.Auto) != 0);
                    ctrl.Location = new Point(3, (ctrl.Height + 3)*iTop++ + 35);
                    vdevice.GetVideoProperty(prop, out value, out flags);
                    ctrl.ChangeControlValue(value);
                    ctrl.ChangeControlMode((flags & VideoProcAmpFlags.Auto) != 0);
                    ctrl.AddControlValueChangedCallback(DeviceProperties_VideoProcAmpPropertyControlValueChanged);
                    ctrl.AddControlValueChangeCallback(DeviceProperties_VideoProcAmpPropertyControlValueChange);
                    ctrl.AddControlModeChangeCallback(DeviceProperties_VideoProcAmpPropertyControlModeChange);
                    gbAmp.Controls.Add(ctrl);
                    gbAmp.Height = ctrl.Top + ctrl.Height + 10;
                }
            }
        }



        #region Sub Event Handlers

        /// <summary>
        /// Re-reads the property from the device and shows that value in the control. The flags
        /// read here are ignored.
        /// </summary>
        private void DeviceProperties_VideoProcAmpPropertyControlValueChanged(VideoProcAmpProperty property,
            VideoProcAmpPropertyControl control)
        {
            int value = 0;
            var flags = VideoProcAmpFlags.Manual;
            vdevice.GetVideoProperty(property, out value, out flags);
            control.ChangeControlValue(value);
        }

        /// <summary>
        /// Sends the new flags to the device with a value of 0.
        /// </summary>
        private void DeviceProperties_VideoProcAmpPropertyControlModeChange(VideoProcAmpProperty property,
            VideoProcAmpFlags newflags)
        {
            vdevice.SetVideoProperty(property, 0, newflags);
        }

        /// <summary>
        /// Any value the user sets is written with Manual flags, so it also takes the property out
        /// of Auto.
        /// </summary>
        private void DeviceProperties_VideoProcAmpPropertyControlValueChange(VideoProcAmpProperty property,
            int newvalue)
        {
            vdevice.SetVideoProperty(property, newvalue, VideoProcAmpFlags.Manual);
        }

        /// <summary>
        /// Camera counterpart of the video value-changed handler: it shows the device's current
        /// value in the control.
        /// </summary>
        private void DeviceProperties_CameraPropertyControlValueChanged(CameraControlProperty property,
            CameraPropertyControl control)
        {
            int value = 0;
            var flags = CameraControlFlags.Manual;
            vdevice.GetCameraProperty(property, out value, out flags);
            control.ChangeControlValue(value);
        }

        /// <summary>
        /// Sends the new camera flags to the device with a value of 0.
        /// </summary>
        private void DeviceProperties_CameraPropertyControlModeChange(CameraControlProperty property,
            CameraControlFlags newflags)
        {
            vdevice.SetCameraProperty(property, 0, newflags);
        }

        /// <summary>
        /// Writes the new value with Manual flags, which takes the camera property out of Auto.
        /// </summary>
        private void DeviceProperties_CameraPropertyControlValueChange(CameraControlProperty property,
            int newvalue)
        {
            vdevice.SetCameraProperty(property, newvalue, CameraControlFlags.Manual);

        }
        #endregion
        #region Helper Functions

        /// <summary>
        /// Sets Minimum and Maximum before Value, since a TrackBar rejects a Value outside its
        /// current range.
        /// </summary>
        private void AdjustTrackBarSettings(ref TrackBar trackBar, int min, int max, int delta, int value)
        {
            trackBar.Minimum = min;
            trackBar.Maximum = max;
            trackBar.SmallChange = delta;
            trackBar.Value = value;
        }

        #endregion

        /// <summary>
        /// Disposes the designer container only on an explicit dispose, then lets the base Form
        /// release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.gbCam = new System.Windows.Forms.GroupBox();
            this.lblCamValue = new System.Windows.Forms.Label();
            this.lblCamProperty = new System.Windows.Forms.Label();
            this.gbAmp = new System.Windows.Forms.GroupBox();
            this.lblAmpValue = new System.Windows.Forms.Label();
            this.lblAmpProperty = new System.Windows.Forms.Label();
            this.btnDefaults = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.gbCam.SuspendLayout();
            this.gbAmp.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbCam
            // 
            this.gbCam.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowOnly;
            this.gbCam.Controls.Add(this.lblCamValue);
            this.gbCam.Controls.Add(this.lblCamProperty);
            this.gbCam.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.gbCam.Location = new System.Drawing.Point(12, 13);
            this.gbCam.Name = "gbCam";
            this.gbCam.Size = new System.Drawing.Size(480, 37);
            this.gbCam.TabIndex = 0;
            this.gbCam.TabStop = false;
            this.gbCam.Text = " Camera Control Properties ";
            // 
            // lblCamValue
            // 
            this.lblCamValue.AutoSize = true;
            this.lblCamValue.Location = new System.Drawing.Point(386, 18);
            this.lblCamValue.Name = "lblCamValue";
            this.lblCamValue.Size = new System.Drawing.Size(42, 14);
            this.lblCamValue.TabIndex = 0;
            this.lblCamValue.Text = "Value";
            // 
            // lblCamProperty
            // 
            this.lblCamProperty.AutoSize = true;
            this.lblCamProperty.Location = new System.Drawing.Point(439, 18);
            this.lblCamProperty.Name = "lblCamProperty";
            this.lblCamProperty.Size = new System.Drawing.Size(35, 14);
            this.lblCamProperty.TabIndex = 0;
            this.lblCamProperty.Text = "Auto";
            // 
            // gbAmp
            // 
            this.gbAmp.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowOnly;
            this.gbAmp.Controls.Add(this.lblAmpValue);
            this.gbAmp.Controls.Add(this.lblAmpProperty);
            this.gbAmp.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.gbAmp.Location = new System.Drawing.Point(12, 56);
            this.gbAmp.Name = "gbAmp";
            this.gbAmp.Size = new System.Drawing.Size(480, 40);
            this.gbAmp.TabIndex = 0;
            this.gbAmp.TabStop = false;
            this.gbAmp.Text = " Video Proc. Amp. Properties ";
            // 
            // lblAmpValue
            // 
            this.lblAmpValue.AutoSize = true;
            this.lblAmpValue.Location = new System.Drawing.Point(386, 18);
            this.lblAmpValue.Name = "lblAmpValue";
            this.lblAmpValue.Size = new System.Drawing.Size(42, 14);
            this.lblAmpValue.TabIndex = 22;
            this.lblAmpValue.Text = "Value";
            // 
            // lblAmpProperty
            // 
            this.lblAmpProperty.AutoSize = true;
            this.lblAmpProperty.Location = new System.Drawing.Point(439, 18);
            this.lblAmpProperty.Name = "lblAmpProperty";
            this.lblAmpProperty.Size = new System.Drawing.Size(35, 14);
            this.lblAmpProperty.TabIndex = 21;
            this.lblAmpProperty.Text = "Auto";
            // 
            // btnDefaults
            // 
            this.btnDefaults.Location = new System.Drawing.Point(12, 102);
            this.btnDefaults.Name = "btnDefaults";
            this.btnDefaults.Size = new System.Drawing.Size(163, 23);
            this.btnDefaults.TabIndex = 1;
            this.btnDefaults.Text = "Reset to Defaults";
            this.btnDefaults.UseVisualStyleBackColor = true;
            this.btnDefaults.Click += new System.EventHandler(this.btnDefaults_Press);
            // 
            // btnOk
            // 
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(424, 102);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(68, 23);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(350, 102);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(68, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // DeviceProperties
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(504, 132);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnDefaults);
            this.Controls.Add(this.gbAmp);
            this.Controls.Add(this.gbCam);
            this.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "DeviceProperties";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Device Properties";
            this.gbCam.ResumeLayout(false);
            this.gbCam.PerformLayout();
            this.gbAmp.ResumeLayout(false);
            this.gbAmp.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private IContainer components = null;
        /// <summary>
        /// Created with designer sizes and then resized at run time once the property controls are
        /// added.
        /// </summary>
        private GroupBox gbCam;
        private Label lblCamValue;
        private Label lblCamProperty;
        private GroupBox gbAmp;
        private Label lblAmpValue;
        private Label lblAmpProperty;
        private Button btnDefaults;
        private Button btnOk;
        private Button btnCancel;
    }
}
