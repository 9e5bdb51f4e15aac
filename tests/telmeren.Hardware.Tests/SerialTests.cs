/*
 * Runs the serial device classes end to end against a Board opened on a numbered COM port. The
 * Board records each line it receives in Received and reports in HostOpen whether the host side is
 * open. Tests hook Initialized and MessageReceived to a semaphore and a BlockingCollection, so the
 * test thread waits on these events with timeouts. Each test uses its own port number.
 * Parallelization is off for the whole assembly, so these tests never overlap the scan tests and
 * their shared entity list.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Stubs;
using telmeren.Hardware.Serial;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace telmeren.Hardware.Tests
{
    public class SerialTests
    {
        /// <summary>Takes lines until one equals line; false when it has not come within 10 s.</summary>
        private static bool WaitFor(BlockingCollection<string> lines, string line)
        {
            // Each TryTake waits at most 1 s, and the stopwatch caps the whole wait at 10 s. Lines
            // that do not match are taken and dropped, so a later call only sees lines that arrive
            // after the match.
            for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 10000 && lines.TryTake(out var next, 1000);)
                if (next == line)
                    return true;
            return false;
        }

        [Fact]
        public void ArduinoInterfaceTalksToTheBoard()
        {
            using var board = new Board("COM11");
            var port = new Arduino.Interface(new Arduino.Device(11, "Uno"));
            var initialized = new SemaphoreSlim(0);
            var lines = new BlockingCollection<string>();
            port.Initialized += (s, e) => initialized.Release();
            port.MessageReceived += (s, e) => lines.Add(e.Message);

            port.Open();
            // Open must raise Initialized; the 5 s wait fails the test if it never does.
            Assert.True(initialized.Wait(5000));
            var clock = Stopwatch.StartNew();
            port.SendMessage(new Arduino.Message(Encoding.ASCII.GetBytes("LED ON\n")));
            port.SendMessage(new Arduino.Message(Encoding.ASCII.GetBytes("LED OFF\n")));
            Assert.True(WaitFor(lines, "LED OFF"));
            // The echo of LED OFF must come at least 800 ms after the first send, so the interface
            // is expected to pace its writes rather than send at once.
            Assert.True(clock.ElapsedMilliseconds >= 800);
            Assert.Equal(new[] { "LED ON", "LED OFF" }, board.Received);

            // Reset must raise Initialized again; the first Wait already took the earlier release.
            port.Reset();
            Assert.True(initialized.Wait(5000));
            port.Close();
            // Asserts that no "ready" line reached MessageReceived across open and reset.
            Assert.DoesNotContain("ready", lines);
            // Gives the close time to reach the board before HostOpen is read.
            Thread.Sleep(200);
            Assert.False(board.HostOpen);
            // The same interface object must reopen and work after Close.
            port.Open();
            port.SendMessage(new Arduino.Message(Encoding.ASCII.GetBytes("AGAIN\n")));
            Assert.True(WaitFor(lines, "AGAIN"));
            port.Close();
        }

        [Fact]
        public void ArduinoInterfaceResetNeedsAnOpenPort()
        {
            var port = new Arduino.Interface(new Arduino.Device(12, "Uno"));
            // Assert.Throws matches the exact type, so Reset on a never-opened interface must
            // throw a plain Exception.
            Assert.Throws<Exception>(() => port.Reset());
        }

        [Fact]
        public void SerialDeviceTalksToTheBoard()
        {
            using var board = new Board("COM13");
            var device = new Esp32(13);
            var initialized = new SemaphoreSlim(0);
            var lines = new BlockingCollection<string>();
            device.Initialized += (s, e) => initialized.Release();
            device.MessageReceived += (s, e) => lines.Add(e.Message);

            device.Open();
            Assert.True(initialized.Wait(5000));
            Assert.Equal(SerialDevice.StatusFlags.Open, device.Status);
            // A second Open on an open device is expected neither to throw nor to change anything.
            device.Open();
            Thread.Sleep(700);
            device.Send("STATUS");
            Assert.True(WaitFor(lines, "STATUS"));
            // One command byte is sent, and the board records it as the line "A".
            device.SendCommand((byte)'A');
            device.SendMessage(new Message(Encoding.ASCII.GetBytes("GO\n")));
            // WaitFor drops what it passes, so "A" must come before "GO". The clock starts after
            // "A", and "GO" must follow at least 500 ms later, so the message send is expected to
            // be delayed.
            Assert.True(WaitFor(lines, "A"));
            var clock = Stopwatch.StartNew();
            Assert.True(WaitFor(lines, "GO"));
            Assert.True(clock.ElapsedMilliseconds >= 500);
            Assert.Equal(new[] { "STATUS", "A", "GO" }, board.Received);

            device.Reset();
            Assert.True(initialized.Wait(5000));
            // Changing BaudRate while open keeps the device Open and able to send.
            device.BaudRate = 9600;
            Assert.Equal(SerialDevice.StatusFlags.Open, device.Status);
            device.Send("AGAIN");
            Assert.True(WaitFor(lines, "AGAIN"));
            device.Close();
            Assert.Equal(SerialDevice.StatusFlags.Closed, device.Status);
            Assert.DoesNotContain("ready", lines);
        }

        [Fact]
        public void OpeningAPortWithNothingBehindItThrows()
        {
            // No Board listens on port 14, so Open throws a plain Exception with exactly this
            // message.
            var ex = Assert.Throws<Exception>(() => new Esp8266(14).Open());
            Assert.Equal("Specified COM port could not be opened", ex.Message);
        }

        [Fact]
        public void SweatorMeasureOpensAndSendsMeas()
        {
            using var board = new Board("COM15");
            var sweator = new Sweator(15);
            // Open is never called, so Measure is expected to open the port itself before sending
            // MEAS.
            sweator.Measure();
            // Gives the write time to reach the board before Close.
            Thread.Sleep(500);
            sweator.Close();
            Assert.Equal(new[] { "MEAS" }, board.Received);
        }
    }
}
