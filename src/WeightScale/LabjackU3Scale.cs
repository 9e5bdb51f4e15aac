/*
 * Reads a weight scale through one analog input of a LabjackU3 and feeds voltages to the
 * WeightScale base, which turns them into weights with its gain and offset. Construction attaches
 * a device, picks a channel and configures that channel as analog input through InitializeDAQ.
 * Changing Channel or SerialNumber reruns that setup, and averaged reads retry it if it has not
 * succeeded. Dispose releases the underlying device.
 */
using System;
using NLog;
using telmeren.Hardware.DAQ;

namespace telmeren.Hardware.WeightScale {
    /// <summary>
    /// Class that represents a weight scale connected via a labjack U3.
    /// </summary>
    public class LabjackU3Scale : WeightScale, IDisposable {
        /// <summary>
        /// Set only by InitializeDAQ; false when the device was disconnected or configuring the
        /// channel threw.
        /// </summary>
        private bool _isInitialized;
        private LabjackU3 _daq;
        private byte _channel;



        /// <summary>
        /// Uses whichever LabjackU3 the parameterless constructor finds, on channel 0, averaging
        /// 200 samples when the offset is reset.
        /// </summary>
        public LabjackU3Scale() {
            SetDaq(new LabjackU3());
            _channel = 0;
            this.resetSamples = 200;
            this.InitializeDAQ();
        }


        public LabjackU3Scale(int serialNumber)
            : this(serialNumber, 0) {
        }



        /// <summary>
        /// A DaqNotFoundException is rethrown with the serial number in its message; any other
        /// failure becomes a ConnectionException, so callers see one of these two types.
        /// </summary>
        public LabjackU3Scale(int serialNumber, byte channel) {

            try {
                SetDaq(new LabjackU3(serialNumber));
                _channel = channel;
                this.resetSamples = 200;

                this.InitializeDAQ();
            } catch (DaqNotFoundException ex) {
                throw new DaqNotFoundException("No JacknifeDAQ found with serial number: "
                    + serialNumber.ToString() + ". Check connection, drivers install, and permissions.", ex);
            } catch (Exception ex) {
                throw new ConnectionException("LabjackU3Scale: Failed to initialize Labjack with serial number: " 
                    + serialNumber.ToString(), ex);
            }
        }


        
        /// <summary>
        /// Does not set resetSamples, so a scale built this way keeps the base default of 300
        /// samples for ResetOffset.
        /// </summary>
        public LabjackU3Scale(LabjackU3 daq, byte channel) {
            _channel = channel;
            SetDaq(daq);
            InitializeDAQ();
        }


        /// <summary>
        /// Labjack that the scale reads from
        /// </summary>
        public LabjackU3 Daq {
            get { return _daq; }
        }

        /// <summary>
        /// set the labjack the scale reads from
        /// </summary>
        /// <param name="daq"></param>
        private void SetDaq(LabjackU3 daq) {
            _daq = daq;
        }


        /// <summary>
        /// Channel/Input on the labjack U3
        /// </summary>
        public byte Channel {
            get { return _channel; }
            set {
                _channel = value;
                InitializeDAQ();
            }
        }


        /// <summary>
        /// Serial number of the labjack connected
        /// </summary>
        public int SerialNumber {
            get { return Daq.SerialNumber; }
            set {
                // The previous device is released first, and the channel set up on the new one.
                Daq?.Dispose();
                SetDaq(new LabjackU3(value));
                InitializeDAQ();
            }
        }


        /// <summary>
        /// Get whether or not the labjack U3 is connected.
        /// </summary>
        public bool IsConnected {
            get { return Daq != null && Daq.IsConnected; }
        }



        /// <summary>
        /// Never throws: a missing connection or any configuration error just leaves the scale
        /// uninitialized, and the next averaged read tries again.
        /// </summary>
        public override void InitializeDAQ() {
            try {
                if (Daq.IsConnected) {
                    Daq.ConfigChannel(_channel, PortType.Analog);
                    _isInitialized = true;
                } else {
                    _isInitialized = false;
                }
            } catch {
                _isInitialized = false;
            }
        }



        public override string ToString() {
            return "LabjackU3Scale, serial#: " + Daq.SerialNumber.ToString() + ", Channel: " + _channel.ToString();
        }



        /// <summary>
        /// A single raw read that does not check _isInitialized, unlike the averaged overload.
        /// </summary>
        public override double GetVoltage() {
            return Daq.ReadAnalogInput(_channel);
        }



        /// <summary>
        /// Averages plain readings, so 3 samples of 1.0, 1.2 and 1.1 give 1.1; with 0 samples the
        /// loop never runs and 0.0 / 0 yields NaN.
        /// </summary>
        public override double GetVoltage(int samples) {
            try {

                if (!_isInitialized) {
                    this.InitializeDAQ();
                }

                double sum = 0;
                for (int i = 0; i < samples; ++i) {
                    sum += Daq.ReadAnalogInput(_channel);
                }

                return sum / samples;

            } catch (Exception) {
                throw;
            }
        }



        #region --- Disposable ---
        /// <summary>
        /// Leaves the scale holding a disposed device; only the SerialNumber setter replaces it.
        /// </summary>
        public void Dispose() {
            if (Daq != null) {
                Daq.Dispose();
            }
        }
        #endregion --- Disposable ---
    }
}
