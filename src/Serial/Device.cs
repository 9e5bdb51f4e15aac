using System;
using System.Collections.Generic;

namespace telmeren.Hardware.Serial
{
    /// <summary>
    /// Base class for a device that attaches and communicates via the COM port
    /// </summary>
    public class Device : IEquatable<Device>
    {
        public byte Port;
        public string Description;

        public Device(byte port, string description)
        {
            Port = port;
            Description = description;
        }

        public override string ToString()
        {
            return "COM" + Port.ToString() + " " + Description + ": ";
        }

        /// <summary>
        /// Identity is the port alone, so two Device objects on the same port are equal whatever
        /// their descriptions.
        /// </summary>
        public bool Equals(Device other) => Port == other.Port;
        

        /// <summary>
        /// Scan windows for a device connected via serial
        /// </summary>
        /// <returns>Array of serial com ports that are attached as devices </returns>
        public static Device[] ListArduinoCommPorts()
        {
            string currentDescription;
            List<Device> Devices = new List<Device>();
            byte Port;
            // Attempt to find ports that match the ones that arduino uses.
            // This code will be difficult to maintain because I hardcoded the identiers
            // It is vendor specific, I found the idientifiers by plugging in devices and checking against what showed up on windows; FTDI (dev connectors) moco (micro) CH340 (the 3-pin molex ones)

            System.Management.ManagementObjectSearcher mmSearch = new System.Management.ManagementObjectSearcher ("root\\cimv2", "SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");

            try
            {
                foreach (System.Management.ManagementBaseObject manObj in mmSearch.Get())
                {
                    // The port number is read from the description text itself, which Windows
                    // shows as a name followed by the port in brackets.
                    currentDescription = (manObj["Description"] ?? string.Empty).ToString ().ToUpper ();

                    if (currentDescription.Contains ("ARDUINO") | currentDescription.Contains ("FTDI") | currentDescription.Contains ("CH340") | currentDescription.Contains ("MICRO"))
                    {
                        // Any parse failure skips just this entry and the scan continues with the
                        // next one.
                        try
                        {
                            // Attempt to get the device port, which seems nigh impossible to find in windows.
                            // So it is a string search on the name of the device.
                            Port = byte.Parse (currentDescription.Substring (currentDescription.LastIndexOf ("COM") + 3).Trim (')'));
                            // Drops the trailing bracketed port, so "USB SERIAL (COM12)" is stored
                            // as "USB SERIAL".
                            string name = currentDescription.Substring (0, currentDescription.LastIndexOf ('(')).Trim ();
                            // Because equality compares only the port, the description passed here
                            // does not matter; a second entry on an already listed port is
                            // ignored.
                            if (!Devices.Contains (new Device (Port, currentDescription)))
                                Devices.Add (new Device (Port, name));
                        }
                        catch { }
                    }
                }
            }
            catch
            {
            }

            return Devices.ToArray ();
        }

        /// <summary>
        /// Scan windows for ESP32 devices
        /// </summary>
        /// <returns></returns>
        public static Device[] ListESP32()
        {
            string currentDescription;
            List<Device> Devices = new List<Device>();
            byte Port;

            System.Management.ManagementObjectSearcher mmSearch = new System.Management.ManagementObjectSearcher("root\\cimv2", "SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");

            try
            {
                foreach (System.Management.ManagementBaseObject manObj in mmSearch.Get())
                {
                    currentDescription = (manObj["Description"] ?? string.Empty).ToString ().ToUpper ();

                    // Only CP210x bridge chips are treated as ESP32 boards; the literal is
                    // upper case to match the upper-cased description.
                    if (currentDescription.Contains ("CP210X"))
                    {
                        try
                        {
                            // Attempt to get the device port, which seems nigh impossible to find in windows.
                            // So it is a string search on the name of the device.
                            Port = byte.Parse (currentDescription.Substring (currentDescription.LastIndexOf ("COM") + 3).Trim (')'));
                            string name = currentDescription.Substring (0, currentDescription.LastIndexOf ('(')).Trim ();
                            if (!Devices.Contains (new Device (Port, currentDescription)))
                                Devices.Add (new Device (Port, name));
                        }
                        catch { }
                    }
                }
            }
            catch
            {
            }

            return Devices.ToArray ();
        }
    }
}
