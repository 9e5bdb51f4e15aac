using System;
using System.Collections.Generic;
using System.Threading;
using Stubs;
using telmeren.Hardware.Serial;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace telmeren.Hardware.Tests
{
    public class SerialTests
    {
        [Fact]
        public void ArduinoTalksToTheBoard()
        {
            using var board = new Board("COM21");
            var device = new Serial.Arduino(21);
            var initialized = new ManualResetEventSlim();
            var messages = new List<string>();
            device.Initialized += (s, e) => initialized.Set();
            device.MessageReceived += (s, e) => { lock (messages) messages.Add(e.Message); };
            device.Open();
            Assert.True(initialized.Wait(5000));
            device.Send("PING");
            Thread.Sleep(1500);
            device.Close();
            Assert.Contains("PING", board.Received);
            lock (messages) Assert.Contains("PING", messages);
        }
    }
}
