using System;
using NLog;


namespace telmeren.Hardware.WeightScale {
    /// <summary>
    /// Weight is voltage * gain + offset; gain starts at 1 and offset at 0.
    /// </summary>
    public abstract class WeightScale {

        protected double gain = 1;
        protected double offset;
        protected int resetSamples = 300;
        private bool _logDAQEvent;


        public WeightScale() {
            gain = 1;
            offset = 0;
        }

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Gain for converting the voltage to a weight
        /// </summary>
        public double Gain {
            get { return gain; }
            set { gain = value; }
        }


        public double Offset {
            get { return this.offset; }
            set { this.offset = value; }
        }
        

        public bool Logging {
            get { return _logDAQEvent; }
            set { _logDAQEvent = value; }
        }



        /// <summary>
        /// Calculates when the scale is empty, the weight should be 0.
        /// Samples default to 300. 
        /// </summary>
        public virtual void ResetOffset() {
            // Run with the scale empty; the offset then cancels the current reading. For example,
            // 0.02 V at gain 500 gives offset -10, so 0.02*500-10 = 0. The offset uses the gain at
            // this moment, so a later Gain change shifts zero.
            this.offset = -this.GetVoltage(this.resetSamples) * gain;
        }



        /// <summary>
        /// returns the weight of the item on the scale
        /// </summary>
        public virtual double GetWeight() {
            return GetWeight(1);
        }



        /// <summary>
        /// Gets the weight sampling the voltage over an average of [samples].
        /// </summary>
        /// <param name="samples">Number of voltage samples to average for the weight reading</param>
        public double GetWeight(int samples) {
            try {
                // Errors are logged, then rethrown carrying only the message, with no inner
                // exception.
                return GetVoltage(samples) * Gain + Offset;
            } catch (Exception e) {
                _logger.Error(e, "An error occurred getting weight");
                throw new WeightScaleException(e.Message);
            }
        }


        /// <summary>
        /// Gets the voltage from the digital sensor
        /// </summary>
        public abstract double GetVoltage();
        public abstract double GetVoltage(int samples);
        public abstract void InitializeDAQ();
    }
}
