using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;

namespace telmeren.Hardware.Arduino
{
    /// <summary>
    /// Dispositivos Arduino conectados
    /// </summary>
    public class Device : IEquatable<Device>
    {
        /// <summary>
        /// Puerto comm en el que esta conectado
        /// </summary>
        public byte Port;
        /// <summary>
        /// Descripcion del dispositivo
        /// </summary>
        public string Description;

        /// <param name="port">Puerto comm en el que esta conectado el dispositivo</param>
        /// <param name="description">Descripcion del dispositivo</param>
        public Device(byte port, string description)
        {
            Port = port;
            Description = description;
        }

        public override string ToString()
        {
            return "COM" + Port + " - " + Description + ".";
        }

        /// <summary>
        /// Two devices are equal when they share a port, whatever their descriptions.
        /// </summary>
        public bool Equals(Device other)
        {
            return this.Port == other.Port;
        }

        /// <summary>
        /// Lista de puertos de comunicacion en los que se encontraron posibles dispositivos Arduino conectados
        /// </summary>
        public static Device[] ListArduinoCommPorts()
        {
            string FullPortName;
            List<Device> Result = new List<Device>();
            byte Port;
            ManagementObjectSearcher Searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");
            try
            {
                foreach (ManagementBaseObject MObject in Searcher.Get())
                {
                    FullPortName = MObject["Caption"].ToString().ToUpper();
                    // Captions are upper-cased first, so these matches ignore case.
                    if (FullPortName.Contains("ARDUINO") | FullPortName.Contains("USB-SERIAL") | FullPortName.Contains("USB ADAPTER") | FullPortName.Contains("USB SERIAL"))
                    {
                        try
                        {
                            // Takes the text after the last "COM" and drops the closing
                            // parenthesis, so a caption like "USB-SERIAL CH340 (COM12)" gives 12.
                            // Port numbers above 255 or captions without "COM" throw, and the
                            // inner catch skips that entry.
                            Port = byte.Parse(FullPortName.Substring(FullPortName.LastIndexOf("COM") + 3).Trim(')'));
                            string PortName = FullPortName.Substring(0, FullPortName.LastIndexOf('(')).Trim();
                            // Contains uses Equals, which compares only Port, so the description
                            // passed here does not matter and a second entry on the same port is
                            // skipped.
                            if (!Result.Contains(new Device(Port, FullPortName)))
                            {
                                Result.Add(new Device(Port, PortName));
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
            return Result.ToArray();
        }
    }
}
