using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace telmeren.Hardware.Serial;

/// <summary>
///     A serial device for an Olimex ESP32 gateway connected through a CH340 USB to UART bridge
/// </summary>
public class OlimexEsp32Gateway(byte Port, int BaudRate = 115200) : SerialDevice(Port, BaudRate) {
    public override void Reset() {
        base.Reset();
    }

    /// <summary>
    ///     Lists the gateways found among the plug and play devices.
    /// </summary>
    public static OlimexEsp32Gateway[] ListDevices() {
        var ret = new List<OlimexEsp32Gateway>();

        try {
            foreach (ManagementObject queryObj in new ManagementObjectSearcher("root\\cimv2", "SELECT * FROM Win32_PnPEntity")
                         .Get()) {
                var description = queryObj["Description"]?.ToString().ToUpper() ?? string.Empty;

                // Only CH340 bridges are kept, which keeps this scan apart from the CP210x scans.
                if (!description.Contains("CH340")) continue;
                var name = queryObj["Name"]?.ToString().ToUpper() ?? string.Empty;

                if (!name.Contains("(COM")) continue;
                // "USB-SERIAL CH340 (COM5)" gives port 5; byte.Parse throws above 255.
                var startIndex = name.IndexOf("(COM");
                var comPart = name[startIndex..];
                var endIndex = comPart.IndexOf(")");
                var number = comPart.Substring(4, endIndex - 4);
                var esp32 = new OlimexEsp32Gateway(byte.Parse(number)) { Description = description };

                // Duplicates are filtered by SerialDevice equality.
                if (!ret.Contains(esp32)) ret.Add(esp32);
            }
        } catch (ManagementException) { }

        return ret.ToArray();
    }

    /// <summary>
    ///     Lists the gateways on a background task.
    /// </summary>
    public static async Task<OlimexEsp32Gateway[]> ListDevicesAsync() {
        // This runs the blocking WMI query off the calling thread.
        return await Task.Run(ListDevices);
    }
}
