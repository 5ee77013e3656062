/*
 * Finds a serial-port controller that answers a hello handshake, then sends it one-line text
 * commands to set outputs, read analog inputs, run heartbeats and set pressure values. The
 * constructor tries the available ports, preferred one first, and keeps the first that replies
 * with the expected prefix and version, or throws. Each public command method wraps a private
 * worker in a Task handed to a HardwareMessageHandler. Each worker clears buffers, sends one line
 * and checks the reply, turning timeouts, invalid-operation errors and wrong replies into
 * IOException. The handler's fatal errors are re-raised through this object's FatalError event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Threading.Tasks;
using NLog;

using System.Windows.Forms;

using HardwareMessageHandlers;
using GeneralEventArg;
using VCOMHelpers;

namespace IOModules
{
    public class ProOpen : IIOModule
    {
        /// <summary>
        /// Created only after a port has been found, because the constructor throws first
        /// otherwise, so every command method and Dispose can use it without a null check.
        /// </summary>
        HardwareMessageHandler MessageHandler;

        // logger
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // events
        public event EventHandler<GeneralEventArgs> FatalError;

        // public properties
        public string ConnectionName { get; private set; }

        // private properties
        private int[] BaudRates = { 115200 };
        private int DataBits = 8;
        private Parity Parity = Parity.None;
        private StopBits StopBits = StopBits.One;
        /// <summary>
        /// Terminator used by WriteLine and ReadLine, so each command and each reply is one line
        /// ending in a carriage return.
        /// </summary>
        private string EolChar = "\r";
        /// <summary>
        /// Read timeout in milliseconds; a slower reply makes ReadLine throw TimeoutException,
        /// which the handshake logs as no response and the command workers report as IOException.
        /// </summary>
        private int Timeout = 500;

        // port properties
        private SerialPort Port = null;

        // message properties
        private string HelloCommand = "UCMCONTROL";
        /// <summary>
        /// A handshake reply must start with this text and also end with VersionString; a reply
        /// with this prefix but another ending counts as a wrong version and stops the whole
        /// search.
        /// </summary>
        private string HelloResponse = "CONTROLLER";
        private string VersionString = "1.0";
        private string SetCommand = "SET";
        private string GetCommand = "GET";
        /// <summary>
        /// Every command except the analog read succeeds only on this exact reply; the analog read
        /// fails only on NotAcknowledge and otherwise parses the reply as a number.
        /// </summary>
        private string Acknowledge = "ACK";
        private string NotAcknowledge = "NACK";
        #region UCM Firmare 2.0 Related
        private string HeartbeatCommand = "HEARTBEAT";
        /// <summary>
        /// Sent followed by the off-pin pairs, a semicolon, then the on-pin pairs, as built in
        /// HeartbeatResetInternal.
        /// </summary>
        private string HeartbeatResetCommand = "HEARTBEATRESET";
        private string setPressureCalCommand = "PRESSURECAL";
        private string setTriggerPressureCommand = "MAXPRESSURE";
        #endregion

        // constructor
        public ProOpen(string connection = null)
        {
            List<SerialPort> ports = VCOMHelper.GetAvailPorts();

            // place preferred port at the head of list
            if(connection != null)
            {
                // Each port whose name ends with the given text is swapped into index 0; if
                // several match, the last one found ends up first, because each later swap moves
                // the earlier match out to that later index, which the loop has already passed.
                for (int i = 0; i < ports.Count; i++)
                {
                    if (ports[i].PortName.EndsWith(connection))
                    {
                        SerialPort temp = ports[i];
                        ports[i] = ports[0];
                        ports[0] = temp;
                    }
                }
            }

            // The loop stops at the first port that passes the handshake; each rejected port is
            // closed before the next one is tried.
            foreach (SerialPort port in ports)
            {
                // set port parameters
                port.DataBits = DataBits;
                port.Parity = Parity;
                port.StopBits = StopBits;
                port.NewLine = EolChar;
                port.ReadTimeout = Timeout;

                // A port that is busy or missing can't be opened and is passed over, so the later
                // ports are still tried.
                try
                {
                    port.Open();
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.IO.IOException)
                {
                    continue;
                }

                // Stale bytes are cleared so the hello reply read below is not mixed with earlier
                // traffic on the port.
                port.DiscardOutBuffer();
                port.DiscardInBuffer();

                // try all possible baud rates until we get a response
                foreach (int baudRate in BaudRates)
                {   
                    // With only one rate in BaudRates, each port gets exactly one hello attempt.
                    port.BaudRate = baudRate;
                    Logger.Trace("ProOpen Trying " + port.PortName + ", " + baudRate);

                    try
                    {
                        port.WriteLine(HelloCommand);
                        // Waits at most Timeout milliseconds; on timeout the catch below logs it
                        // and the next baud rate, or the next port, is tried.
                        string response = port.ReadLine();

                        Logger.Trace("Detect Response: " + response);

                        // if there's a valid response, we're done
                        if (response.StartsWith(HelloResponse))
                        {
                            // make sure software version is appropriate
                            if (!response.EndsWith(VersionString))
                            {
                                // The port is closed before throwing; the IOException is not
                                // caught by the TimeoutException handler, so it leaves the
                                // constructor and no further ports are tried.
                                port.Close();
                                throw new System.IO.IOException("ProOpen Version Incorrect");
                            }

                            // Setting Port is how the checks after this loop tell a found
                            // controller from a rejected port.
                            Port = port;

                            break;
                        }
                    }
                    catch (System.TimeoutException)
                    {
                        Logger.Trace("No Response");
                    }
                }
                
                // Leftover bytes from the handshake are cleared on both the kept port and a
                // rejected one.
                port.DiscardOutBuffer();
                port.DiscardInBuffer();

                // if port isn't valid, remove it
                if (Port == null)
                {
                    port.Close();
                }
                else
                {
                    // update port/connection names
                    ConnectionName = Port.PortName;

                    break;
                }
            }

            // if port never found, throw error
            if (Port == null)
                throw new System.IO.IOException("Couldn't find ProOpen");

            // update port/connection names
            ConnectionName = Port.PortName;

            // set up new message handler for ProOpen
            MessageHandler = new HardwareMessageHandler("ProOpen");

            // route events from message hadler down to hardware api
            MessageHandler.FatalError += (sender, e) => FatalError?.Invoke(sender, e);
        }

        // public methods
        public void SetOutput(int module, int pin, bool state)
        {
            // The actual send and ACK check run inside SetOutputInternal in the Task, so its
            // exceptions reach the caller only as AddTaskToQueueAndRun passes them on.
            MessageHandler.AddTaskToQueueAndRun(new Task(() => SetOutputInternal(module, pin, state)));
        }
        public void Heartbeat()
        {
            MessageHandler.AddTaskToQueueAndRun(new Task(() => HeartbeatInternal()));
        }
        public void HeartbeatReset(List<int[]> pinsTimerTurnsOff, List<int[]> pinsTimerTurnsOn)
        {
            MessageHandler.AddTaskToQueueAndRun(new Task(() => HeartbeatResetInternal(pinsTimerTurnsOff, pinsTimerTurnsOn)));
        }
        public double GetAnalogInput(int module, int pin)
        {
            // The typed overload hands back the Task's double, which is the number parsed by
            // GetAnalogInputInternal.
            return MessageHandler.AddTaskToQueueAndRun<double>(new Task<double>(() => GetAnalogInputInternal(module, pin)));
        }
        /// <summary>
        /// The array length is checked by the worker inside the Task, not here.
        /// </summary>
        public void SetPressureSensorCal(double[] coeffs)
        {
            MessageHandler.AddTaskToQueueAndRun(new Task(() => SetPressureSensorCalInternal(coeffs)));
        }

        /// <summary>
        /// The pressure is sent as given, with no range check.
        /// </summary>
        public void SetPressureTrip(double pressure)
        {
            MessageHandler.AddTaskToQueueAndRun(new Task(() => SetPressureSensorTripInternal(pressure)));
        }

        // private methods
        private void SetOutputInternal(int module, int pin, bool state)
        {
            string stateStr = "";

            if (state)
                stateStr = "H";
            else
                stateStr = "L";

            // Example: module 2, pin 5, state true gives SET2,5,H.
            string msg = SetCommand + module.ToString() + "," + pin.ToString() + "," + stateStr;
            string resp = "";

            try
            {
                // Unread input is dropped so an old line is not taken as the reply to this
                // command.
                Port.DiscardInBuffer();
                resp = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, msg, "ProOpen", Logger);
            }
            catch (System.TimeoutException)
            {
                // Timeouts and invalid-operation errors, such as a closed port, both become
                // IOException, so callers need to catch only one exception type.
                throw new System.IO.IOException("ProOpen SetOutput Fail, timeout");
            }
            catch (System.InvalidOperationException ex)
            {
                throw new System.IO.IOException("ProOpen SetOutput Fail, " + ex.Message);
            }

            // check result
            if (resp != Acknowledge)
                throw new System.IO.IOException("ProOpen SetOutput Fail, unexpected response");
        }
        #region UCM Controller 2.0 Related
        private void HeartbeatInternal()
        {
            // The heartbeat is the bare command with no arguments.
            string msg = HeartbeatCommand;
            string resp = "";

            try
            {
                Port.DiscardInBuffer();
                resp = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, msg, "ProOpen", Logger);
            }
            catch (System.TimeoutException)
            {
                throw new System.IO.IOException("ProOpen Heartbeat Fail, timeout.  Message: " +  msg);
            }
            catch (System.InvalidOperationException ex)
            {
                throw new System.IO.IOException("ProOpen SetOutput Fail, " + ex.Message);
            }

            // check result
            if (resp != Acknowledge)
                throw new System.IO.IOException("ProOpen Heartbeat Fail, unexpected response");
        }
        private void HeartbeatResetInternal(List<int[]> pinsTimerTurnsOff, List<int[]> pinsTimerTurnsOn)
        {
            string msg = HeartbeatResetCommand;
            string resp = "";
            #region format Messages appropriately

            // Each entry must be a two-element module,pin pair, or ArgumentException is thrown;
            // off pairs are joined with commas, so [1,2] and [3,4] give HEARTBEATRESET1,2,3,4
            // after the trailing comma is removed.
            if (pinsTimerTurnsOff != null && pinsTimerTurnsOff.Count != 0)
            {
                // TURN OFF PINS
                foreach (int[] pin in pinsTimerTurnsOff)
                {
                    if (pin.Length != 2)
                        throw new ArgumentException("Invalid pin list");

                    msg += pin[0].ToString() + "," + pin[1].ToString() + ",";
                }

                // remove last comma
                msg = msg.Remove(msg.Length - 1, 1);
            }

            // delimiter
            msg += ";";

            // The semicolon is added whether or not either list has pins, so two null or empty
            // lists give HEARTBEATRESET; on pairs are joined by semicolons, so [5,6] and [7,8]
            // append 5,6;7,8.
            if (pinsTimerTurnsOn != null && pinsTimerTurnsOn.Count != 0)
            {
                // TURN ON PINS
                foreach (int[] pin in pinsTimerTurnsOn)
                {
                    if (pin.Length != 2)
                        throw new ArgumentException("Invalid pin list");

                    msg += pin[0].ToString() + "," + pin[1].ToString() + ";";
                }

                // remove last semicolon
                msg = msg.Remove(msg.Length - 1, 1);
            }
            #endregion

            #region send command
            resp = "";

            try
            {
                Port.DiscardInBuffer();
                // Both buffers are cleared here, while SetOutput and Heartbeat clear only the
                // input buffer.
                Port.DiscardOutBuffer();
                resp = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, msg, "ProOpen", Logger);

                // Empty replies are skipped by reading further lines until one is not empty after
                // trimming; each read can time out, which ends as IOException, and a null reply
                // leaves the loop and then fails the ACK check.
                while (resp != null && resp == "")
                {
                    resp = Port.ReadLine().Trim();

                    Logger.Trace("second response: " + resp);
                }
            }
            catch (System.TimeoutException)
            {
                throw new System.IO.IOException("ProOpen Heartbeat Reset Fail, timeout");
            }
            catch (System.InvalidOperationException ex)
            {
                throw new System.IO.IOException("ProOpen Heartbeat Reset Fail, " + ex.Message);
            }

            // check result
            if (resp != Acknowledge)
                throw new System.IO.IOException("ProOpen Heartbeat Reset Fail, unexpected response");
            #endregion
        }
        #endregion
        private double GetAnalogInputInternal(int module, int pin)
        {
            // Example: module 1, pin 3 gives GET1,3.
            string msg = GetCommand + module.ToString() + "," + pin.ToString();
            string resp = "";

            try
            {
                Port.DiscardInBuffer();
                Port.DiscardOutBuffer();
                resp = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, msg, "ProOpen", Logger);
                // One more line after the reply is read and discarded, so it is not left as input;
                // if it never arrives, the read times out and the whole call fails with
                // IOException.
                Port.ReadLine();
            }
            catch (System.TimeoutException)
            {
                throw new System.IO.IOException("ProOpen GetInput Fail, timeout");
            }
            catch (System.InvalidOperationException ex)
            {
                throw new System.IO.IOException("ProOpen GetInput Fail, " + ex.Message);
            }

            // check result
            if (resp == NotAcknowledge)
                throw new System.IO.IOException("ProOpen GetInput Fail, unexpected response");

            // The controller sends a dot as decimal separator, whatever the current culture.
            return Convert.ToDouble(resp, CultureInfo.InvariantCulture);
        }

        private void SetPressureSensorCalInternal(double[] coeffs)
        {
            // Zero, one or two coefficients pass this check; a null array throws
            // NullReferenceException at the Length access.
            if (coeffs.Length > 2)
            {
                throw new Exception("Invalid pressure sensor coefficients");
            }

            string msg = setPressureCalCommand;

            // Each coefficient is written in invariant format and followed by a comma, so [1.5,
            // 0.25] gives PRESSURECAL1.5,0.25, with the last comma kept.
            foreach (double coeff in coeffs)
            {
                msg += coeff.ToString(CultureInfo.InvariantCulture) + ",";
            }
            string resp = "";

            try
            {
                Port.DiscardInBuffer();
                resp = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, msg, "ProOpen", Logger);
            }
            catch (System.TimeoutException)
            {
                throw new System.IO.IOException("ProOpen SetPressure Sensor Cal Fail, timeout");
            }
            catch (System.InvalidOperationException ex)
            {
                throw new System.IO.IOException("ProOpen  SetPressure Sensor Cal  Fail, " + ex.Message);
            }

            // check result
            if (resp != Acknowledge)
                throw new System.IO.IOException("ProOpen  SetPressure Sensor Cal  Fail, unexpected response");
        }

        private void SetPressureSensorTripInternal(double pressure)
        {
            // The pressure is formatted with a dot, whatever the current culture. Example: 12.5
            // gives "MAXPRESSURE12.5".
            string msg = setTriggerPressureCommand + pressure.ToString(CultureInfo.InvariantCulture);

            string resp = "";

            try
            {
                Port.DiscardInBuffer();
                resp = MessageHandler.SendSerialMessageWithLoggingAndGetResponse(Port, msg, "ProOpen", Logger);
            }
            catch (System.TimeoutException)
            {
                throw new System.IO.IOException("ProOpen SetPressure trip Fail, timeout");
            }
            catch (System.InvalidOperationException ex)
            {
                throw new System.IO.IOException("ProOpen  SetPressure trip Fail, " + ex.Message);
            }

            // check result
            if (resp != Acknowledge)
                throw new System.IO.IOException("ProOpen  SetPressure trip Fail, unexpected response");
        }
        // dispose
        public void Dispose()
        {
            // The port is disposed first, then the message handler.
            if (Port != null)
                Port.Dispose();

            MessageHandler.Dispose();
        }
    }
}
