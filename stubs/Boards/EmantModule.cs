// Stand-in for an Emant DAQ module on a serial port (see PseudoTerminal), CR line ends. It answers the
// commands that follow "AT@": FC with its name, B0 (configuration) taking on the gain and polarity, FDxy with
// the 24-bit count of the voltage between inputs x and y, FE (analog output), FB (digital port) and FF
// (reset), keeping what they set for a test to read back.
using System;
using System.Globalization;

namespace Stubs
{
    public class EmantModule : PseudoTerminal
    {
        public EmantModule(string portName) : base(portName, "\r")
        {
        }

        /// <summary>Input voltages by input number (AIN0 to AIN5, COM 8, DIODE 15).</summary>
        public double[] Inputs { get; } = new double[16];

        /// <summary>Gain index, 0 to 7: the gain is 2 to this power.</summary>
        public int Gain { get; private set; }

        public bool Bipolar { get; private set; }

        public int AnalogOutput { get; private set; }

        public int DigitalPort { get; private set; }

        public int Resets { get; private set; }

        protected override void HostOpened()
        {
        }

        protected override void Answer(string command)
        {
            string hex = command.StartsWith("AT@") ? command.Substring(3) : "";
            int Field(int at) => int.Parse(hex.Substring(at, 2), NumberStyles.HexNumber);
            switch (hex.Length >= 2 ? hex.Substring(0, 2) : "")
            {
                case "FC":
                    WriteLine("#Emant");
                    return;
                case "B0":
                    Gain = Field(4) & 7;
                    Bipolar = (Field(6) & 0x40) == 0;
                    break;
                case "FD":
                    WriteLine("$" + Count(Inputs[Field(2) >> 4] - Inputs[Field(2) & 15]).ToString("X6"));
                    return;
                case "FE":
                    AnalogOutput = Field(2);
                    break;
                case "FB":
                    DigitalPort = Field(2);
                    break;
                case "FF":
                    Resets++;
                    break;
                default:
                    WriteLine("?");
                    return;
            }
            WriteLine("$");
        }

        /// <summary>
        /// The converter's count for a voltage, with a 2.5 V reference at the gain in force: unipolar from 0 to
        /// full scale, bipolar in two's complement at half the resolution.
        /// </summary>
        private int Count(double volts)
        {
            double counts = volts * (1 << Gain) * 0xFFFFFF / 2.5;
            if (!Bipolar)
                return (int)Math.Clamp(Math.Round(counts), 0, 0xFFFFFF);
            return (int)Math.Clamp(Math.Round(counts / 2), -0x800000, 0x7FFFFF) & 0xFFFFFF;
        }
    }
}
