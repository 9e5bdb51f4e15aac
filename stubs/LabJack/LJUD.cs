// Stand-in for the LabJack UD driver (LabJack.LabJackUD) and the U3 behind it, neither of which this
// machine has: only the members src/ calls, over simulated U3 units (SimulatedU3) that a test or example
// attaches by serial number.
using System;
using System.Collections.Generic;

namespace LabJack.LabJackUD
{
    public class LabJackUDException : Exception
    {
        public LabJackUDException(LJUD.LJUDERROR error) : base("LJUD error " + error)
        {
            LJUDError = error;
        }

        public LJUD.LJUDERROR LJUDError { get; }
    }

    /// <summary>
    /// A U3 on the simulated USB bus: 16 flexible lines (FIO0-7, EIO0-7), each analog or digital, the
    /// digital-only CIO0-3 (lines 16 to 19) and DAC0/DAC1.
    /// </summary>
    public class SimulatedU3
    {
        public int SerialNumber { get; }
        public double[] InputVoltages { get; } = new double[16];
        public bool[] Analog { get; } = new bool[16];
        public double[] Dac { get; } = new double[2];
        public bool[] DigitalOutputs { get; } = new bool[20];

        private SimulatedU3(int serialNumber)
        {
            SerialNumber = serialNumber;
        }

        public static SimulatedU3 Attach(int serialNumber)
        {
            var unit = new SimulatedU3(serialNumber);
            lock (LJUD.Attached)
                LJUD.Attached.Add(unit);
            return unit;
        }

        public void Detach()
        {
            lock (LJUD.Attached)
            {
                LJUD.Attached.Remove(this);
                foreach (var handle in new List<int>(LJUD.Open.Keys))
                    if (LJUD.Open[handle] == this)
                        LJUD.Open.Remove(handle);
            }
        }
    }

    public static class LJUD
    {
        public enum DEVICE { U3 }

        public enum CONNECTION { USB }

        public enum IO
        {
            GET_AIN,
            PUT_DAC,
            PUT_DIGITAL_BIT,
            PIN_CONFIGURATION_RESET,
            PUT_ANALOG_ENABLE_BIT,
            PUT_ANALOG_ENABLE_PORT,
        }

        public enum CHANNEL { }

        public enum LJUDERROR
        {
            NOERROR = 0,
            INVALID_HANDLE,
            DEVICE_NOT_OPEN,
            LABJACK_NOT_FOUND,
            AD_PIN_CONFIGURATION_ERROR,
            BAD_ANALOG_CHANNEL_CONFIG,
            BAD_ANALOG_CHANNEL_CONFIG2,
        }

        internal static readonly List<SimulatedU3> Attached = new List<SimulatedU3>();
        internal static readonly Dictionary<int, SimulatedU3> Open = new Dictionary<int, SimulatedU3>();
        private static readonly Dictionary<int, List<(IO io, int channel, double value, int x1)>> requests = new();
        private static readonly Dictionary<(int handle, IO io, int channel), object> results = new();
        private static int nextHandle = 1;

        public static LJUDERROR ListAll(DEVICE deviceType, CONNECTION connectionType, ref int numFound, int[] ids, int[] serialNumbers, double[] addresses)
        {
            lock (Attached)
            {
                numFound = Attached.Count;
                for (int i = 0; i < numFound; i++)
                {
                    // This stub lists every unit with ID 1, while the driver returns each unit's
                    // own local ID.
                    ids[i] = 1;
                    serialNumbers[i] = Attached[i].SerialNumber;
                }
            }
            return LJUDERROR.NOERROR;
        }

        public static LJUDERROR OpenLabJack(DEVICE deviceType, CONNECTION connectionType, string address, bool firstFound, ref int handle)
        {
            lock (Attached)
            {
                // This stub matches the address only against the serial number, while the driver
                // also accepts a local ID there.
                var unit = Attached.Find(u => firstFound || u.SerialNumber.ToString() == address);
                if (unit == null)
                    throw new LabJackUDException(LJUDERROR.LABJACK_NOT_FOUND);
                foreach (var open in Open)
                    if (open.Value == unit)
                    {
                        handle = open.Key;
                        return LJUDERROR.NOERROR;
                    }
                handle = nextHandle++;
                Open[handle] = unit;
            }
            return LJUDERROR.NOERROR;
        }

        public static LJUDERROR ePut(int handle, IO ioType, CHANNEL channel, double value, int x1)
        {
            lock (Attached)
                Execute(Unit(handle), ioType, (int)channel, value, x1);
            return LJUDERROR.NOERROR;
        }

        public static LJUDERROR eGet(int handle, IO ioType, CHANNEL channel, ref double value, int x1)
        {
            lock (Attached)
                value = Execute(Unit(handle), ioType, (int)channel, value, x1);
            return LJUDERROR.NOERROR;
        }

        public static LJUDERROR AddRequest(int handle, IO ioType, int channel, double value, int x1, double userData)
        {
            lock (Attached)
            {
                Unit(handle);
                if (!requests.ContainsKey(handle))
                    requests[handle] = new List<(IO, int, double, int)>();
                requests[handle].Add((ioType, channel, value, x1));
            }
            return LJUDERROR.NOERROR;
        }

        /// <summary>
        /// Runs the requests added since the last GoOne; each one's value or error waits for GetResult.
        /// </summary>
        public static LJUDERROR GoOne(int handle)
        {
            lock (Attached)
            {
                var unit = Unit(handle);
                if (!requests.Remove(handle, out var pending))
                    return LJUDERROR.NOERROR;
                foreach (var r in pending)
                {
                    try
                    {
                        results[(handle, r.io, r.channel)] = Execute(unit, r.io, r.channel, r.value, r.x1);
                    }
                    catch (LabJackUDException ex)
                    {
                        results[(handle, r.io, r.channel)] = ex;
                    }
                }
            }
            return LJUDERROR.NOERROR;
        }

        public static LJUDERROR GetResult(int handle, IO ioType, CHANNEL channel, ref double value)
        {
            lock (Attached)
            {
                Unit(handle);
                var result = results[(handle, ioType, (int)channel)];
                if (result is LabJackUDException ex)
                    throw new LabJackUDException(ex.LJUDError);
                value = (double)result;
            }
            return LJUDERROR.NOERROR;
        }

        /// <summary>
        /// Closes every open device, as the driver does.
        /// </summary>
        public static void Close()
        {
            lock (Attached)
            {
                Open.Clear();
                requests.Clear();
                results.Clear();
            }
        }

        private static SimulatedU3 Unit(int handle)
        {
            if (!Open.TryGetValue(handle, out var unit))
                throw new LabJackUDException(LJUDERROR.INVALID_HANDLE);
            return unit;
        }

        private static double Execute(SimulatedU3 unit, IO ioType, int channel, double value, int x1)
        {
            switch (ioType)
            {
                case IO.PIN_CONFIGURATION_RESET:
                    Array.Clear(unit.Analog);
                    return 0;
                case IO.PUT_ANALOG_ENABLE_BIT:
                    unit.Analog[channel] = value != 0;
                    return value;
                case IO.PUT_ANALOG_ENABLE_PORT:
                    // x1 lines from channel on, the lowest bit of value for the first line.
                    for (int i = 0; i < x1; i++)
                        unit.Analog[channel + i] = (((long)value >> i) & 1) == 1;
                    return value;
                case IO.GET_AIN:
                    if (channel > 15 || !unit.Analog[channel])
                        throw new LabJackUDException(LJUDERROR.AD_PIN_CONFIGURATION_ERROR);
                    return unit.InputVoltages[channel];
                case IO.PUT_DAC:
                    unit.Dac[channel] = value;
                    return value;
                case IO.PUT_DIGITAL_BIT:
                    unit.DigitalOutputs[channel] = value != 0;
                    return value;
            }
            // This stub handles only the IO types listed above. An IO type the driver would accept
            // throws NotSupportedException here instead of running.
            throw new NotSupportedException(ioType.ToString());
        }
    }
}
