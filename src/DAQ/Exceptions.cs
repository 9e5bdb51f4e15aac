using System;

namespace telmeren.Hardware.DAQ
{
    /// <summary>
    /// Base class for LabJack exceptions
    /// </summary>
    public class ConnectionException : Exception
    {
        /// <summary>
        /// Use the overload taking an inner exception to keep the underlying driver error attached.
        /// </summary>
        public ConnectionException (string message) : base (message)
        {

        }

        public ConnectionException (string message, Exception ex) : base (message, ex)
        {

        }
    }

    /// <summary>
    /// Thrown when a you call a method to connect to a LabJack but are unable to find one
    /// </summary>
    public class DaqNotFoundException : Exception
    {
        /// <summary>
        /// This type does not derive from ConnectionException, so a handler catching
        /// ConnectionException will not catch a missing-unit failure; catch both where either can
        /// occur.
        /// </summary>
        public DaqNotFoundException (string message) : base (message)
        {

        }

        public DaqNotFoundException (string message, Exception ex) : base (message, ex)
        {

        }
    }
}
