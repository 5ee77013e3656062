using System;

namespace GeneralEventArg
{
    /// <summary>
    /// Arguments of FatalError: the message of the error that a queued command raised.
    /// </summary>
    public class GeneralEventArgs : EventArgs
    {
        // public properties
        public string Message { get; private set; }

        // constructor
        public GeneralEventArgs(string message)
        {
            Message = message;
        }
    }
}
