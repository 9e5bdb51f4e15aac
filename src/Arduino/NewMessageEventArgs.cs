/*
 * Event data carrying one received text line, set once through the constructor and read-only to
 * handlers afterwards.
 */
using System;

namespace telmeren.Hardware.Arduino
{
    public class NewMessageEventArgs : EventArgs
    {
        private string message;

        public NewMessageEventArgs(string msg)
        {
            Message = msg;
        }

        public string Message
        {
            get { return message; }
            private set { message = value; }
        }

    }

}
