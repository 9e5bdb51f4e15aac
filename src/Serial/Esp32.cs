using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace telmeren.Hardware.Serial;

/// <summary>
///     A serial device for an ESP32 board connected through a CP210x USB to UART bridge
/// </summary>
public class Esp32(byte Port, int BaudRate = 115200) : SerialDevice(Port, BaudRate) {
    /// <summary>
    ///     Lists the ESP32 boards found among the plug and play devices.
    /// </summary>
    public static Esp32[] ListDevices() {
        var ret = new List<Esp32>();

        try {
            foreach (ManagementObject queryObj in new ManagementObjectSearcher("root\\cimv2", "SELECT * FROM Win32_PnPEntity")
                         .Get()) {
                var description = queryObj["Description"]?.ToString().ToUpper() ?? string.Empty;

                // Only CP210x or Silicon-labelled bridges are kept; the case-insensitive match
                // works because both sides are upper-cased, so "CP210x" becomes "CP210X".
                if (!description.Contains("CP210X") && !description.Contains("SILICON")) continue;
                var name = queryObj["Name"]?.ToString().ToUpper() ?? string.Empty;

                if (!name.Contains("(COM")) continue;
                // The port number is cut from the "(COMn)" suffix of the name, e.g. "SILICON LABS
                // CP210X (COM7)" gives "7" and port 7.
                var startIndex = name.IndexOf("(COM");
                var comPart = name[startIndex..];
                var endIndex = comPart.IndexOf(")");
                var number = comPart.Substring(4, endIndex - 4);
                // byte.Parse accepts only 0 to 255, so a port such as COM300 throws here, and that
                // exception is not caught below.
                var esp32 = new Esp32(byte.Parse(number)) { Description = description };

                // Contains uses the equality defined by SerialDevice, so whether duplicates are
                // dropped depends on that definition.
                if (!ret.Contains(esp32)) ret.Add(esp32);
            }
        } catch (ManagementException) { }

        return ret.ToArray();
    }

    /// <summary>
    ///     Lists the ESP32 boards on a background task
    /// </summary>
    public static async Task<Esp32[]> ListDevicesAsync() {
        // The WMI query blocks, so it runs on a thread-pool thread.
        return await Task.Run(ListDevices);
    }
}
