using System;
using System.Collections.Generic;

using IOModules;

namespace Example
{
    /// <summary>
    /// Drives the I/O controller as a program does. The argument is the connection text that
    /// ProOpen tries first, e.g. ttyUSB90.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            ProOpen controller;

            try
            {
                controller = new ProOpen(args.Length > 0 ? args[0] : null);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }

            Console.WriteLine("Connected to " + controller.ConnectionName);
            controller.FatalError += (sender, e) => Console.WriteLine("FatalError: " + e.Message);

            // output 1,2 on, then off
            controller.SetOutput(1, 2, true);
            controller.SetOutput(1, 2, false);

            Console.WriteLine("Analog input 1,1: " + controller.GetAnalogInput(1, 1));
            Console.WriteLine("Analog input 2,3: " + controller.GetAnalogInput(2, 3));

            // when heartbeats stop, the controller turns 1,3 and 1,4 off and 2,1 on
            controller.Heartbeat();
            controller.HeartbeatReset(new List<int[]> { new[] { 1, 3 }, new[] { 1, 4 } }, new List<int[]> { new[] { 2, 1 } });

            controller.SetPressureSensorCal(new[] { 1.5, 0.2 });
            controller.SetPressureTrip(12.5);

            controller.Dispose();
            Console.WriteLine("Done");
            return 0;
        }
    }
}
