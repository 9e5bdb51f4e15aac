/*
 * Checks the port scans of several board types against one fixed set of WMI-style entities. The
 * constructor adds them to the shared ManagementObjectSearcher.Entities list and Dispose clears
 * it. Each entity is a property dictionary tagged with its class under "__CLASS", and each test
 * asserts which entities a scan accepts and how it formats port and description. xUnit builds a
 * new instance per test, so every test sees exactly this list, and clearing it keeps one test's
 * entries out of the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using telmeren.Hardware.Serial;
using Xunit;

namespace telmeren.Hardware.Tests
{
    public class ScanTests : IDisposable
    {
        public ScanTests()
        {
            // The only entry with an Antecedent naming COM3; the antecedent-based Arduino scan is
            // expected to return just this one.
            Entity("Win32_PnPEntity", ("Caption", "Arduino Uno (COM3)"), ("Description", "Arduino Uno (COM3)"), ("Antecedent", "\\\\PC\\root:Win32_SerialPort.DeviceID=\"COM3\""));
            // The only entry with a PNPDeviceID; from this pair of CH340 serial ports the Sweator
            // scan is expected to give one result, with ID SWEAT42.
            Entity("Win32_SerialPort", ("Description", "USB-SERIAL CH340"), ("Name", "USB-SERIAL CH340 (COM7)"), ("PNPDeviceID", "USB\\VID_1A86+SWEAT42\\0000"));
            Entity("Win32_SerialPort", ("Description", "USB-SERIAL CH340"), ("Name", "USB-SERIAL CH340 (COM7)"));
            // Two identical PnP entries for COM7; every scan that reports COM7 is expected to list
            // it once despite these repeats.
            Entity("Win32_PnPEntity", ("Caption", "USB-SERIAL CH340 (COM7)"), ("Description", "USB-SERIAL CH340"), ("Name", "USB-SERIAL CH340 (COM7)"));
            Entity("Win32_PnPEntity", ("Caption", "USB-SERIAL CH340 (COM7)"), ("Description", "USB-SERIAL CH340"), ("Name", "USB-SERIAL CH340 (COM7)"));
            Entity("Win32_PnPEntity", ("Caption", "Silicon Labs CP210x USB to UART Bridge (COM5)"), ("Description", "Silicon Labs CP210x USB to UART Bridge (COM5)"), ("Name", "Silicon Labs CP210x USB to UART Bridge (COM5)"));
            // No COM number appears in any field, and no scan is expected to list it.
            Entity("Win32_PnPEntity", ("Caption", "USB Serial Port"), ("Description", "FTDI USB Serial Port"));
            // A non-serial device that every scan is expected to skip.
            Entity("Win32_PnPEntity", ("Caption", "HID Keyboard Device"));
            // Mentions CP210x and COM but names no port number; the ESP scans expect only the COM5
            // bridge.
            Entity("Win32_PnPEntity", ("Caption", "Silicon Labs CP210x for COM ports"), ("Description", "Silicon Labs CP210x for COM ports"), ("Name", "Silicon Labs CP210x for COM ports"));
            // A hub class carrying a COM4 name; no expected result contains COM4.
            Entity("Win32_USBHub", ("Caption", "Arduino hub (COM4)"), ("Description", "Arduino hub (COM4)"), ("Name", "USB-SERIAL CH340 (COM4)"));
        }

        public void Dispose()
        {
            ManagementObjectSearcher.Entities.Clear();
        }

        /// <summary>
        /// Builds one entity from name/value pairs and appends __CLASS last; ToDictionary throws on
        /// a repeated name, so callers must not pass __CLASS themselves.
        /// </summary>
        private static void Entity(string wmiClass, params (string name, object value)[] properties)
        {
            ManagementObjectSearcher.Entities.Add(properties.Append(("__CLASS", wmiClass)).ToDictionary(p => p.name, p => p.value));
        }

        /// <summary>
        /// Joins port and description so one assertion checks both, e.g. port 5 gives "5 SILICON
        /// LABS CP210X USB TO UART BRIDGE (COM5)".
        /// </summary>
        private static IEnumerable<string> Ports(IEnumerable<SerialDevice> devices) => devices.Select(d => d.Port + " " + d.Description);

        [Fact]
        public void ArduinoDeviceListsBoardsByCaption()
        {
            var found = Arduino.Device.ListArduinoCommPorts();
            // Both COM3 and COM7 appear, so this scan accepts Arduino and CH340 captions alike.
            Assert.Equal(new[] { "COM3 - ARDUINO UNO.", "COM7 - USB-SERIAL CH340." }, found.Select(d => d.ToString()));
        }

        [Fact]
        public void SerialDeviceListsBoardsByDescription()
        {
            Assert.Equal(new[] { "COM3 ARDUINO UNO: " }, Device.ListArduinoCommPorts().Select(d => d.ToString()));
            Assert.Equal(new[] { "COM5 SILICON LABS CP210X USB TO UART BRIDGE: " }, Device.ListESP32().Select(d => d.ToString()));
        }

        [Fact]
        public void ArduinoListsBoardsWithAComAntecedent()
        {
            // The synchronous and async scans are expected to agree.
            Assert.Equal(new[] { "3 ARDUINO UNO (COM3)" }, Ports(Serial.Arduino.ListDevices()));
            Assert.Equal(new[] { "3 ARDUINO UNO (COM3)" }, Ports(Serial.Arduino.ListDevicesAsync().Result));
        }

        [Fact]
        public void EspScansListBridgesByName()
        {
            var cp210x = new[] { "5 SILICON LABS CP210X USB TO UART BRIDGE (COM5)" };
            Assert.Equal(cp210x, Ports(Esp32.ListDevices()));
            Assert.Equal(cp210x, Ports(Esp32.ListDevicesAsync().Result));
            Assert.Equal(cp210x, Ports(Esp8266.ListDevices()));
            Assert.Equal(new[] { "7 USB-SERIAL CH340" }, Ports(OlimexEsp32Gateway.ListDevices()));
            Assert.Equal(new[] { "7 USB-SERIAL CH340" }, Ports(OlimexEsp32Gateway.ListDevicesAsync().Result));
        }

        [Fact]
        public void SweatorListsCh340BoardsWithTheirId()
        {
            var found = Sweator.ListDevices();
            Assert.Equal(new[] { "Sweater on port 7, ID SWEAT42" }, found.Select(d => d.ToString()));
        }
    }
}
