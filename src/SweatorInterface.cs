/*
 * Connects to a serial device at 115200 baud as soon as it is constructed and re-raises each
 * received line as its own MessageReceived event. A timer, started and stopped by the caller,
 * queues the request "{W A=0}" on every tick, every 5 s unless Interval changes it. ListCommPorts
 * finds candidate serial ports through a WMI query and needs no instance.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;

namespace telmeren.Hardware
{
    public class SweatorInterface : IDisposable
    {
        private readonly System.Timers.Timer timer;
        private readonly Arduino.SerialInterface serialInterface;

        public SweatorInterface(CommPort device)
        {
            serialInterface = new Arduino.SerialInterface(new Arduino.Device(device.Port, device.Description), 115200);
            serialInterface.MessageReceived += this.OnSerialMessageReceived;
            serialInterface.Open();

            timer = new System.Timers.Timer(5000);
            timer.Elapsed += this.OnTimedEvent;
        }

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        private void OnTimedEvent(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread; SendMessage only queues the bytes, and the serial
            // write thread sends them later.
            serialInterface.SendMessage(new Arduino.Message(Encoding.UTF8.GetBytes("{W A=0}")));
        }

        private void OnSerialMessageReceived(object sender, Arduino.NewMessageEventArgs e)
        {
            // Raised on the serial read thread, not on the thread that created this object.
            MessageReceived?.Invoke(this, new MessageReceivedEventArgs(e.Message));
        }


        public class MessageReceivedEventArgs : EventArgs
        {
            private readonly string msg;

            public MessageReceivedEventArgs(string msg)
            {
                this.msg = msg;
            }

            public string Msg => msg;
        }

        public double Interval
        {
            get => timer.Interval;
            set => timer.Interval = value;
        }

        public void Start()
        {
            timer.Start();
        }

        public void Stop()
        {
            timer.Stop();
        }

        public class CommPort : IEquatable<CommPort>
        {
            public byte Port;
            public string Description;
            public CommPort(byte port, string description)
            {
                Port = port;
                Description = description;

            }

            public override string ToString()
            {
                return "COM" + Port + "(" + Description + ")";
            }

            /// <summary>
            /// Equality looks at the port number only, so entries with the same number but
            /// different descriptions count as duplicates.
            /// </summary>
            public bool Equals(CommPort other)
            {
                return Port == other.Port;
            }
        }
        public static CommPort[] ListCommPorts()
        {
            string caption;
            List<CommPort> ports = new List<CommPort>();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\cimv2", "Select * From Win32_PnPEntity WHERE Caption LIKE '%(COM%'");
            try
            {
                foreach (var item in searcher.Get())
                {
                    caption = ((ManagementObject)item)["Caption"].ToString().ToUpper();
                    // Captions are upper-cased first, so the keyword test ignores case; entries
                    // matching none of the keywords are skipped.
                    if (caption.Contains("USB") | caption.Contains("ARDUINO") | caption.Contains("SERIAL") | caption.Contains("CDC"))
                    {
                        try
                        {
                            // The number is the text starting three characters after the last
                            // Constants.qv, with closing parentheses trimmed; a non-numeric value,
                            // one above 255 or a bad index throws, and the entry is silently
                            // skipped.
                            byte number = byte.Parse(caption.Substring(caption.LastIndexOf(Constants.qv) + 3).Trim(new char[] { ')' }));
                            // For a caption such as "ARDUINO UNO (X)", the description is "ARDUINO
                            // UNO", everything before the last '(' and upper-cased.
                            string descri = caption.Substring(0, caption.LastIndexOf('(')).Trim();
                            // The probe carries the full caption, but since Equals compares port
                            // numbers only, this skips any port number already listed.
                            if (!ports.Contains(new CommPort(number, caption)))
                                ports.Add(new CommPort(number, descri));
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // If the query itself fails, whatever was collected so far, possibly nothing, is
            // returned.
            return ports.ToArray();
        }

        public void Dispose()
        {
            // The timer goes first so it queues no more requests, then the handler, so no further
            // lines are forwarded while the loops wind down.
            timer.Dispose();
            serialInterface.MessageReceived -= this.OnSerialMessageReceived;
            serialInterface.Close(); 
        }
    }
}
