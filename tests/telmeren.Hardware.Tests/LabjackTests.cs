/*
 * Tests LabjackU3 and LabjackU3Scale against the LJUD stub. Each test instance attaches a
 * simulated U3 with serial 320051234. Dispose detaches it and calls LJUD.Close, which empties the
 * stub's static handle, request and result tables so that no handle carries over into the next
 * test. Tests set input voltages on the unit, call the classes, and then read back the unit's
 * Analog, Dac and DigitalOutputs arrays.
 */
using System;
using System.Linq;
using LabJack.LabJackUD;
using telmeren.Hardware.DAQ;
using telmeren.Hardware.WeightScale;
using Xunit;

namespace telmeren.Hardware.Tests
{
    public class LabjackTests : IDisposable
    {
        private readonly SimulatedU3 unit = SimulatedU3.Attach(320051234);

        public void Dispose()
        {
            unit.Detach();
            LJUD.Close();
        }

        [Fact]
        public void ConnectsToTheFirstU3OrTheOneNamed()
        {
            Assert.Equal(new[] { 320051234 }, LabjackU3.ListAll());
            // The parameterless constructor opens the first attached unit. Connecting is expected
            // to set all 16 flexible lines to analog. Serial 111 matches no unit, so that instance
            // stays unconnected.
            var first = new LabjackU3();
            Assert.True(first.IsConnected);
            Assert.Equal(320051234, first.SerialNumber);
            Assert.True(unit.Analog.All(a => a));
            Assert.False(new LabjackU3(111).IsConnected);
            Assert.False(LabjackU3.CheckLabjackDllVersionIsUpToDate());
        }

        [Fact]
        public void AUnitAttachedLaterConnectsOnItsFirstRead()
        {
            // A unit attached after construction is expected to be opened on the first read, which
            // then returns its 1.25 V.
            var u3 = new LabjackU3(222);
            Assert.False(u3.IsConnected);
            var later = SimulatedU3.Attach(222);
            later.InputVoltages[4] = 1.25;
            try
            {
                Assert.Equal(1.25, u3.ReadAnalogInput(4));
                Assert.True(u3.IsConnected);
            }
            finally
            {
                later.Detach();
            }
        }

        [Fact]
        public void ReadsAnalogInputs()
        {
            var u3 = new LabjackU3(320051234);
            unit.InputVoltages[2] = 0.75;
            unit.InputVoltages[3] = 2.0;
            // A line set to digital is switched back to analog by ReadAnalogInput before reading.
            // Without that, the stub would throw AD_PIN_CONFIGURATION_ERROR for it.
            u3.ConfigChannel(3, PortType.Digital);
            Assert.False(unit.Analog[3]);
            Assert.Equal(2.0, u3.ReadAnalogInput(3));
            Assert.True(unit.Analog[3]);
            Assert.Equal(new[] { 0.75, 2.0 }, u3.ReadAnalogInput(new[] { 2, 3 }));
            // Analog channels run from 0 to 15, and one bad channel in the array fails the whole
            // call.
            Assert.Throws<LabjackU3.ChannelOutOfRangeException>(() => u3.ReadAnalogInput(new[] { 2, 16 }));
            Assert.Throws<LabjackU3.ChannelOutOfRangeException>(() => u3.ReadAnalogInput(16));
        }

        [Fact]
        public void ConfiguresLinesAndDrivesOutputs()
        {
            var u3 = new LabjackU3(320051234);
            u3.SetAnalogOutput(1, 2.5);
            Assert.Equal(2.5, unit.Dac[1]);
            // 2.5 V reaches DAC1 unchanged, while 5.5 V is refused with
            // OutputVoltageOverflowException.
            Assert.Throws<LabjackU3.OutputVoltageOverflowException>(() => u3.SetAnalogOutput(0, 5.5));

            u3.SetDigitalOutput(17, true);
            Assert.True(unit.DigitalOutputs[17]);
            Assert.Throws<LabjackU3.ChannelOutOfRangeException>(() => u3.SetDigitalOutput(21, true));

            u3.ConfigChannels("0000000000001111");
            Assert.Equal(Enumerable.Range(0, 16).Select(i => i < 4), unit.Analog);
            u3.SetDigitalOutput(false);
            u3.SetDigitalOutput(true);
            Assert.Equal(Enumerable.Range(0, 20).Select(i => i >= 4), unit.DigitalOutputs);

            var types = Enumerable.Range(0, 16).Select(i => i % 2 == 0 ? PortType.Analog : PortType.Digital).ToArray();
            u3.ConfigChannels(types);
            Assert.Equal(Enumerable.Range(0, 16).Select(i => i % 2 == 0), unit.Analog);
            // The array form needs one entry per flexible line, and three entries make it index
            // past the end.
            Assert.Throws<IndexOutOfRangeException>(() => u3.ConfigChannels(new PortType[3]));
            Assert.Throws<LabjackU3.ChannelOutOfRangeException>(() => u3.ConfigChannel(16, PortType.Analog));
        }

        [Fact]
        public void ScaleWeighsTaresAndSwitchesChannel()
        {
            unit.InputVoltages[2] = 0.5;
            unit.InputVoltages[3] = 0.25;
            var scale = new LabjackU3Scale(320051234, 2) { Gain = 10, Offset = 1 };
            // The weight is expected to be voltage times Gain plus Offset: 0.5 * 10 + 1 = 6.
            Assert.Equal(6, scale.GetWeight(4), 6);
            // ResetOffset sets Offset so that the present reading weighs 0. From 0.5 * 10 + Offset
            // = 0, Offset is -5.
            scale.ResetOffset();
            Assert.Equal(-5, scale.Offset, 6);
            Assert.Equal(0, scale.GetWeight(), 6);
            scale.Channel = 3;
            // Channel 3 reads 0.25 V, and 0.25 * 10 - 5 = -2.5.
            Assert.Equal(-2.5, scale.GetWeight(2), 6);
            Assert.Equal("LabjackU3Scale, serial#: 320051234, Channel: 3", scale.ToString());

            var second = SimulatedU3.Attach(320051235);
            second.InputVoltages[3] = 0.1;
            // Changing SerialNumber gives the scale a new Daq, and the old one can no longer read.
            // Assert.Throws requires exactly Exception here, not a subclass. The second unit's 0.1
            // V then gives 0.1 * 10 - 5 = -4, so the offset is kept.
            var first = scale.Daq;
            scale.SerialNumber = 320051235;
            Assert.Throws<Exception>(() => first.ReadAnalogInput(3));
            Assert.Equal(-4, scale.GetWeight(2), 6);
            second.Detach();
        }

        [Fact]
        public void ScaleWithoutItsUnitThrowsWeightScaleException()
        {
            // No unit has serial 999, so the scale stays unconnected and GetWeight throws
            // WeightScaleException.
            var scale = new LabjackU3Scale(999, 0);
            Assert.False(scale.IsConnected);
            Assert.Throws<WeightScaleException>(() => scale.GetWeight(1));
        }
    }
}
