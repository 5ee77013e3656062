using System.Collections.Generic;
using System.IO.Ports;

namespace VCOMHelpers
{
    /// <summary>
    /// Lists the serial ports of this machine. The ports come back unopened, so that the caller
    /// sets their parameters and opens them itself.
    /// </summary>
    public static class VCOMHelper
    {
        public static List<SerialPort> GetAvailPorts()
        {
            List<SerialPort> ports = new List<SerialPort>();

            foreach (string name in SerialPort.GetPortNames())
                ports.Add(new SerialPort(name));

            return ports;
        }
    }
}
