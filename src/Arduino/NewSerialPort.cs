/*
 * Extends SerialPort so that opening it suppresses finalization of the underlying BaseStream, and
 * disposing it re-registers that stream for finalization before the base disposal runs. The
 * parameterless constructor also creates a component container, which Dispose(bool) releases when
 * disposing is true.
 */
using System;
using System.IO.Ports;

namespace telmeren.Hardware.Arduino
{
    public class NewSerialPort : SerialPort
    {
        private System.ComponentModel.IContainer components;

        public NewSerialPort()
            : base()
        {
            InitializeComponent();

        }

        /// <summary>
        /// This constructor skips InitializeComponent, so components stays null and Dispose(bool)
        /// passes over it.
        /// </summary>
        public NewSerialPort(string portName)
            : base(portName)
        {
        }

        public new void Open()
        {
            try
            {
                base.Open();
                GC.SuppressFinalize(BaseStream);   // http://msdn.microsoft.com/en-us/library/system.io.ports.serialport.basestream.aspx
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
        public void Dispose()
        {
            // Disposal happens only while the port is open; on a port that is already closed this
            // method does nothing.
            if (IsOpen)
            {
                Close();
                Dispose(true);
            }
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }

            try
            {
                GC.ReRegisterForFinalize(BaseStream);
            }
            catch
            {
                // already disposed = ignore
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
