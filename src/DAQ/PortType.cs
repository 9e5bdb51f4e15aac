/*
 * Distinguishes digital ports from analog ones in the DAQ hardware namespace.
 */
namespace telmeren.Hardware.DAQ
{
    public enum PortType
    {
        Digital, Analog
    }
}
