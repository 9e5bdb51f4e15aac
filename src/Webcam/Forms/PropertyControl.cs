/*
 * Builds one settings row for a camera property and lays it out in a fixed 470 by 30 area: a
 * caption from the property, a TrackBar over the Range, a label that echoes the slider, and an
 * Auto check box. The row keeps no device state of its own. Host code registers callbacks through
 * the Add methods, and the row only forwards slider and check-box events to them. It maps the
 * check box onto the two flag values it was given.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace telmeren.Hardware.Webcam.Forms
{
    /// <summary>
    /// One row of DeviceProperties: the property's name, a slider over its range, the value under the "Value"
    /// header and an Auto box under "Auto". A change to the row, by the user or through ChangeControlValue or
    /// ChangeControlMode, calls the value-change or mode-change callback and then the value-changed one;
    /// setting what the row already shows calls nothing.
    /// </summary>
    public abstract class PropertyControl<TProperty, TFlags, TControl> : UserControl
        where TControl : PropertyControl<TProperty, TFlags, TControl>
    {
        private readonly TProperty property;
        private readonly Range range;
        private readonly TFlags autoFlags;
        private readonly TFlags manualFlags;
        private readonly TrackBar slider;
        private readonly Label valueLabel;
        private readonly CheckBox autoBox;
        /// <summary>
        /// These are multicast delegates that stay null until the first Add call, which is why they
        /// are invoked with ?.Invoke. Each Add appends with +=, so adding the same callback twice
        /// makes it run twice per change.
        /// </summary>
        private Action<TProperty, int> valueChange;
        private Action<TProperty, TControl> valueChanged;
        private Action<TProperty, TFlags> modeChange;

        protected PropertyControl(TProperty property, Range range, TFlags autoFlags, TFlags manualFlags)
        {
            this.property = property;
            this.range = range;
            this.autoFlags = autoFlags;
            this.manualFlags = manualFlags;
            Size = new Size(470, 30);
            // TrackBar throws ArgumentOutOfRangeException when Value is set outside
            // Minimum..Maximum, so range.Default must lie within range.Min..range.Max. Math.Max
            // keeps SmallChange at least 1 when the range reports a step of 0 or less.
            slider = new TrackBar
            {
                AutoSize = false, Location = new Point(125, 0), Size = new Size(250, 30), TickStyle = TickStyle.None,
                Minimum = range.Min, Maximum = range.Max, SmallChange = Math.Max(range.Step, 1), Value = range.Default
            };
            valueLabel = new Label { Location = new Point(383, 6), Size = new Size(50, 18), Text = range.Default.ToString() };
            autoBox = new CheckBox { Location = new Point(440, 4), Size = new Size(20, 20) };
            Controls.Add(new Label { Location = new Point(0, 6), Size = new Size(120, 18), Text = property.ToString() });
            Controls.Add(slider);
            Controls.Add(valueLabel);
            Controls.Add(autoBox);
            // The handlers are attached only after Value was set to the default, so building the
            // row fires no callbacks.
            slider.ValueChanged += (s, e) =>
            {
                valueLabel.Text = slider.Value.ToString();
                valueChange?.Invoke(this.property, slider.Value);
                // The cast succeeds only when TControl is this object's own class. A subclass that
                // names some other PropertyControl type as TControl makes every change throw
                // InvalidCastException here.
                valueChanged?.Invoke(this.property, (TControl)this);
            };
            autoBox.CheckedChanged += (s, e) =>
            {
                modeChange?.Invoke(this.property, autoBox.Checked ? this.autoFlags : this.manualFlags);
                valueChanged?.Invoke(this.property, (TControl)this);
            };
        }

        public void ChangeControlValue(int value)
        {
            // This goes through the slider, so the ValueChanged handler above updates the label
            // and runs the callbacks. A value outside the range throws
            // ArgumentOutOfRangeException.
            slider.Value = value;
        }

        public void ChangeControlMode(bool auto)
        {
            autoBox.Checked = auto;
        }

        public int GetDefault()
        {
            return range.Default;
        }

        public void AddControlValueChangeCallback(Action<TProperty, int> callback)
        {
            valueChange += callback;
        }

        public void AddControlValueChangedCallback(Action<TProperty, TControl> callback)
        {
            valueChanged += callback;
        }

        public void AddControlModeChangeCallback(Action<TProperty, TFlags> callback)
        {
            modeChange += callback;
        }
    }
}
