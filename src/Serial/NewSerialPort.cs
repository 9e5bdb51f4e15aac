using System;
using System.ComponentModel;
using System.IO.Ports;

namespace telmeren.Hardware.Serial;

/// <summary>
///     An override of <see cref="SerialPort" /> putting more reliance on object garbage collection.
/// </summary>
public class NewSerialPort : SerialPort {
    private IContainer components;

    /// <summary>
    ///     Default constructor
    /// </summary>
    public NewSerialPort() {
        InitializeComponent();
    }

    /// <summary>
    ///     Basic serial port connector on a given port name.
    /// </summary>
    public NewSerialPort(string portName) : base(portName) { }

    /// <summary>
    ///     Opens a new serial port connection
    /// </summary>
    public new void Open() {
        try {
            base.Open();
            // The base stream's finalizer is suppressed while the port is open, so it is not
            // finalized independently of this object.
            GC.SuppressFinalize(BaseStream);
        } catch (Exception) {
            throw;
        }
    }

    /// <summary>
    ///     Override so GC can cleanup
    /// </summary>
    public new void Dispose() {
        // A port that is not open is neither closed nor disposed here.
        if (!IsOpen) return;
        Close();
        Dispose(true);
    }

    /// <summary>
    ///     Second override so GC can cleanup
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing && components != null) components.Dispose();

        try {
            // The finalizer is restored before disposal so the stream can be cleaned up again;
            // errors are swallowed.
            GC.ReRegisterForFinalize(BaseStream);
        } catch { }

        try {
            // Errors raised by base disposal are ignored, so Dispose never throws from here.
            base.Dispose(disposing);
        } catch { }
    }

    private void InitializeComponent() {
        components = new Container();
    }
}
