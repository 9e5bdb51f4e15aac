using System.Collections.Generic;
using System.Management;
using System.Threading.Tasks;

namespace telmeren.Hardware.Serial
{
    /// <summary>
    /// Represents a Arduino device attached to serial port
    /// </summary>
    public class Arduino : SerialDevice
    {
        /// <summary>
        /// Constructor for an Arduino device
        /// </summary>
        /// <param name="Port">The com port of the device</param>
        /// <param name="BaudRate">The baudrate of the device</param>
        public Arduino(byte Port, int BaudRate = 9600) : base(Port, BaudRate) { }

        /// <summary>
        /// Find all arduino devices on the com ports
        /// </summary>
        /// <returns>An array of available Arduino devices</returns>
        public static Arduino[] ListDevices()
        {
            List<Arduino> arduinos = new List<Arduino>();
            string currentDescription;

            ManagementObjectSearcher mmSearch = new ManagementObjectSearcher ("root\\cimv2", "SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");

            try
            {
                foreach (ManagementObject manObj in mmSearch.Get())
                {
                    // A device with no Description becomes an empty string, which matches none of
                    // the keywords below and is skipped.
                    currentDescription = manObj["Description"] != null ? manObj["Description"].ToString ().ToUpper () : string.Empty;

                    // Matching is on the upper-cased description, so the keywords must stay upper
                    // case; any one keyword is enough to treat the entry as a board.
                    if (currentDescription.Contains ("ARDUINO") | currentDescription.Contains ("FTDI") | currentDescription.Contains ("MICRO") | currentDescription.Contains ("CH340") | currentDescription.Contains ("USB SERIAL"))
                    {
                        string antecedent = manObj["Antecedent"] != null ? manObj["Antecedent"].ToString ().ToUpper () : string.Empty;
                        // Only entries whose Antecedent names a quoted COM port yield a port;
                        // others are dropped even when the description matches.
                        if (antecedent.Contains ("\"COM"))
                        {
                            // For an antecedent containing "COM7" in quotes, comPart starts at the
                            // opening quote, skipping four characters drops the quote and COM, and
                            // the closing quote bounds the digits, giving 7.
                            int startIndex = antecedent.IndexOf ("\"COM");
                            string comPart = antecedent.Substring (startIndex);
                            int endIndex = comPart.IndexOf ("\"", 1);
                            // byte.Parse throws above 255 or on non-digits; that exception is not
                            // caught here and leaves ListDevices.
                            var a = new Arduino (byte.Parse (comPart.Substring (4, endIndex - 4)), 9600)
                            {
                                Description = currentDescription
                            };
                            // Prevents one board that appears under several entries from being
                            // listed twice.
                            if (!arduinos.Contains (a))
                                arduinos.Add (a);
                        }
                    }
                }
            }
            catch (ManagementException)
            {

            }

            // A ManagementException is swallowed, so the caller gets whatever was found before it,
            // possibly an empty array.
            return arduinos.ToArray ();
        }

        /// <summary>
        /// Async function to list all arduino devices connected to computer on COM ports
        /// </summary>
        /// <returns>An array of arduino devices available</returns>
        public static async Task<Arduino[]> ListDevicesAsync() => await Task.Run (() => ListDevices ());

        /// <summary>
        /// Prints the bare port number without the COM prefix.
        /// </summary>
        public override string ToString() => $"{Port} {Description}: ";

        
    }
}
