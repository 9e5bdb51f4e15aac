using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;

namespace telmeren.Hardware.Serial;

/// <summary>
///     A serial device for an ESP8266 board connected through a CP210x USB to UART bridge
/// </summary>
public class Esp8266(byte Port, int BaudRate = 115200) : SerialDevice(Port, BaudRate) {
    /// <summary>
    ///     Lists the ESP8266 boards found among the plug and play devices.
    /// </summary>
    public static Esp8266[] ListDevices() {
        var ret = new List<Esp8266>();

        try {
            foreach (ManagementObject queryObj in new ManagementObjectSearcher("root\\cimv2", "SELECT * FROM Win32_PnPEntity")
                         .Get()) {
                var description = queryObj["Description"]?.ToString().ToUpper() ?? string.Empty;

                // Upper-casing both sides makes the bridge match case-insensitive; this is the
                // same filter the Esp32 scan uses.
                if (!description.Contains("CP210X") && !description.Contains("SILICON")) continue;
                var name = queryObj["Name"]?.ToString().ToUpper() ?? string.Empty;

                if (!name.Contains("(COM")) continue;
                // "(COM12)" yields "12"; a port above 255 makes byte.Parse throw.
                var startIndex = name.IndexOf("(COM");
                var comPart = name[startIndex..];
                var endIndex = comPart.IndexOf(")");
                var number = comPart.Substring(4, endIndex - 4);
                var esp8266 = new Esp8266(byte.Parse(number)) { Description = description };

                // Duplicates are judged by SerialDevice equality.
                if (!ret.Contains(esp8266)) ret.Add(esp8266);
            }
        } catch (ManagementException) { }

        return ret.ToArray();
    }
}
