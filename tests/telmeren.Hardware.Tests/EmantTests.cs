/*
 * Exercises the Emant DAQ class against EmantModule objects from the Stubs namespace, with each
 * test using its own port name. A Board sits on one port as a device that is present but is not an
 * Emant. Each test sets the module's inputs, calls Emant, and then checks what the module
 * recorded: gain, polarity, outputs, resets, and whether the host holds the port open.
 */
using Stubs;
using telmeren.Hardware.DAQ;
using Xunit;

namespace telmeren.Hardware.Tests
{
    public class EmantTests
    {
        [Fact]
        public void FindsAndConnectsToTheEmant()
        {
            using var module = new EmantModule("/dev/ttyUSB1");
            using var board = new Board("/dev/ttyUSB2");
            // Only the port whose device identifies as an Emant is listed, so the Board's port is
            // left out.
            Assert.True(Emant.IsEmant("/dev/ttyUSB1"));
            Assert.False(Emant.IsEmant("/dev/ttyUSB2"));
            Assert.Equal(new[] { "/dev/ttyUSB1" }, Emant.ListAll());

            using (var emant = new Emant("/dev/ttyUSB1"))
            {
                Assert.Equal("/dev/ttyUSB1", emant.CommPort);
                Assert.True(module.HostOpen);
                emant.CommPort = "";
                Assert.Equal("", emant.CommPort);
                // A port holding a Board gives NoEmantAtCommPort, while a port with nothing on it
                // gives CommunicationException.
                Assert.Throws<Emant.NoEmantAtCommPort>(() => emant.CommPort = "/dev/ttyUSB2");
                Assert.Throws<Emant.CommunicationException>(() => emant.CommPort = "/dev/ttyUSB9");
                // After the port was cleared, turning AutoConnect on is expected to find the
                // module on /dev/ttyUSB1 again.
                emant.AutoConnect = true;
                Assert.Equal("/dev/ttyUSB1", emant.CommPort);
                Assert.True(emant.Reset());
            }
            // Disposing the Emant is expected to close the port. The 200 ms pause comes before
            // HostOpen and the single recorded reset are checked.
            System.Threading.Thread.Sleep(200);
            Assert.False(module.HostOpen);
            Assert.Equal(1, module.Resets);
        }

        [Fact]
        public void MeasuresTheVoltageBetweenTwoInputs()
        {
            using var module = new EmantModule("/dev/ttyUSB3");
            using var emant = new Emant("/dev/ttyUSB3");
            module.Inputs[1] = 0.5;
            module.Inputs[3] = 0.2;

            // The test expects these ranges to select these gain codes: 0.625 V unipolar gives 2,
            // 0.005 V unipolar gives 7, and 2.5 V bipolar gives 0.
            Assert.True(emant.ConfigAnalog(0.625, Emant.POLARITY.Unipolar, 10));
            Assert.Equal(2, module.Gain);
            Assert.False(module.Bipolar);
            // The reading is 0.5 - 0.2 = 0.3, compared to four decimals. With the inputs swapped
            // under the bipolar setup the result is -0.3.
            Assert.Equal(0.3, emant.ReadAnalogDiff(Emant.AIN.AIN1, Emant.AIN.AIN3), 4);
            emant.ConfigAnalog(0.005, Emant.POLARITY.Unipolar, 10);
            Assert.Equal(7, module.Gain);

            emant.ConfigAnalog(2.5, Emant.POLARITY.Bipolar, 60);
            Assert.Equal(0, module.Gain);
            Assert.True(module.Bipolar);
            Assert.Equal(-0.3, emant.ReadAnalogDiff(Emant.AIN.AIN3, Emant.AIN.AIN1), 4);
        }

        [Fact]
        public void AutoConnectKeepsAConnectedEmantAndItsConfiguration()
        {
            using var module = new EmantModule("/dev/ttyUSB4");
            using var emant = new Emant("/dev/ttyUSB4");
            module.Inputs[0] = -0.1;
            emant.ConfigAnalog(0.625, Emant.POLARITY.Bipolar, 10);
            emant.AutoConnect = true;
            // A reading of -0.1 V after AutoConnect checks that both the connection and the
            // earlier bipolar configuration were kept.
            Assert.Equal(-0.1, emant.ReadAnalogDiff(Emant.AIN.AIN0, Emant.AIN.AIN1), 4);
        }

        [Fact]
        public void DrivesTheOutputs()
        {
            using var module = new EmantModule("/dev/ttyUSB5");
            using var emant = new Emant("/dev/ttyUSB5");
            // The value 0.5 is expected to reach the module as 127, and values above 1 or below 0
            // are refused with false.
            Assert.True(emant.WriteAnalog(0.5));
            Assert.Equal(127, module.AnalogOutput);
            Assert.False(emant.WriteAnalog(1.5));
            Assert.False(emant.WriteAnalog(-0.1));

            // ConfigDIO accepts a mask up to 0xFF and refuses 0x100. After writing 0x30 the module
            // shows 0x3F, so the low four lines named by 0x0F also read 1. Setting bit 6 adds
            // 0x40, giving 0x7F, and clearing bit 4 removes 0x10, giving 0x6F.
            Assert.True(emant.ConfigDIO(0x0F));
            Assert.False(emant.ConfigDIO(0x100));
            Assert.True(emant.WriteDigitalPort(0x30));
            Assert.Equal(0x3F, module.DigitalPort);
            Assert.True(emant.WriteDigitalBit(6, true));
            Assert.Equal(0x7F, module.DigitalPort);
            Assert.True(emant.WriteDigitalBit(4, false));
            Assert.Equal(0x6F, module.DigitalPort);
        }
    }
}
