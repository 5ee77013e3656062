/*
 * Defines what a hardware I/O module must offer: digital outputs and analog inputs addressed by
 * module and pin, heartbeat commands, a connection name, a fatal-error event and disposal.
 */
using System;
using System.Collections.Generic;

using GeneralEventArg;

namespace IOModules
{
    public interface IIOModule
    {
        public event EventHandler<GeneralEventArgs> FatalError;
        public string ConnectionName { get; }

        void SetOutput(int module, int pin, bool state);
        double GetAnalogInput(int module, int pin);

        #region UCM Controller 2.0 Related
        void Heartbeat();
        void HeartbeatReset(List<int[]> pinsTimerTurnsOff, List<int[]> pinsTimerTurnsOn);
        #endregion
        void Dispose();
    }
}
