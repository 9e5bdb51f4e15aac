using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Threading;
using System.Timers;

namespace telmeren.Hardware.Serial
{
    public class Sweator : SerialDevice
    {
        /// <summary>
        /// Sweat sensors always talk at 115200 bps.
        /// </summary>
        public Sweator(byte Port) : base(Port, 115200) 
        { }

        /// <summary>
        /// ID number of the sweat sensor, as assigned by the factory
        /// </summary>
        public string ID
        {
            get { return _id; }
            set { _id = value; }
        }
        string _id = String.Empty;

        private readonly System.Timers.Timer observer;
        
        /// <summary>
        /// Initializes the device and gets it ready for taking measurements 
        /// </summary>
        public void Measure()
        {
            // Opens only when no line has been heard yet; Send then writes right away even if the
            // device has not answered.
            if (!isInitialized)
                Open();

            Send("MEAS");
        }
        public void Stop()
        {
            observer?.Stop();
        }

        /// <summary>
        /// Enumerates all Sweat Monitor devices that are attached to this PC
        /// </summary>
        /// <returns></returns>
        new public static Sweator[] ListDevices()
        {
            // get all USB devices
            
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\cimv2", "SELECT * FROM Win32_SerialPort");
            List<Sweator> devices = new List<Sweator>();

            try
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    // Upper-casing lets the board-name and "COM" checks below ignore case.
                    string desc = obj["Description"] != null ? obj["Description"].ToString().ToUpper() : string.Empty;

                    // these are the USB-to-Serial converter boards
                    if (desc.Contains("CH340") | desc.Contains("FUTURLEC") | desc.Contains("PRIMAX"))
                    {
                        // now get the actual COM port; this is kind of dirty, though, but Managmenet.ManagementObjectSearcher is Windows-specific
                        // The main issue is that these devices are multi-port hubs, so PNP assigns multiple COM nums to each unit
                        // Therefore, we're going with localization instead and assume that we won't see more than one port of a given
                        // device address at a time

                        string cname = obj["Name"] != null ? obj["Name"].ToString().ToUpper() : string.Empty;

                        // now we need to get the USB address; again, this is not the best idea, because we're
                        // relying on human-readable string information.  But, we'll do our best to keep things separated to
                        // make it a safer process
                        
                        if (cname.Contains(" (COM"))
                        {
                            // A name like "USB-SERIAL CH340 (COM7)" gives " (COM7)"; the digits
                            // run from index 5 to the ')'.
                            int ndx = cname.IndexOf(" (COM");
                            string CommPort = cname.Substring(ndx);

                            int ndx2 = CommPort.IndexOf(')');
                            Sweator d = new Sweator(Byte.Parse(CommPort.Substring(5, ndx2 - 5))) { Description = desc };

                            // Contains uses Equals, so a second entry on the same COM number is
                            // skipped.
                            if (!devices.Contains(d))
                                devices.Add(d);


                            // set the ID for the sweat, too

                            string dID = obj["PNPDeviceID"] != null ? obj["PNPDeviceID"].ToString().ToUpper() : string.Empty;

                            // The ID is the text after the last '+' in the PNP ID, cut at the
                            // first backslash if one follows; "X+AB12\\0" gives "AB12".
                            if (dID != string.Empty && dID.Contains('+'))
                            {
                                string[] components = dID.Split('+');

                                string id = components[components.Length - 1];
                                int backslash = id.IndexOf('\\');
                                if (backslash > 0)
                                    id = id.Substring(0, backslash);

                                // d is already in the list, so setting the ID here updates that
                                // entry.
                                d.ID = id;
                            }
                        }
                    }
                }
            }
            catch (ManagementException)
            { }

            return devices.ToArray();
        }

        public override string ToString()
        {
            return $"Sweater on port {Port}, ID {ID}";
        }
    }
}
