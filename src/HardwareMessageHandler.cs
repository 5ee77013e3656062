using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using NLog;

using GeneralEventArg;

namespace HardwareMessageHandlers
{
    /// <summary>
    /// Command queue of a hardware driver. One worker thread runs the queued tasks one at a time,
    /// in the order queued, so that commands never interleave on the port, whichever thread
    /// queues them.
    /// </summary>
    public class HardwareMessageHandler
    {
        // logger
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // events
        public event EventHandler<GeneralEventArgs> FatalError;

        // private properties
        private string Name;
        private BlockingCollection<Task> Queue = new BlockingCollection<Task>();
        private Thread Worker;

        // constructor
        public HardwareMessageHandler(string name)
        {
            Name = name;

            Worker = new Thread(RunQueue);
            Worker.Name = name + " MessageHandler";
            Worker.Start();
        }

        // public methods
        public void AddTaskToQueueAndRun(Task task)
        {
            Queue.Add(task);

            try
            {
                // GetResult waits until the worker has run the task, and throws the task's own
                // exception rather than an AggregateException around it.
                task.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Error(Name + " Fatal Error: " + ex.Message);
                FatalError?.Invoke(this, new GeneralEventArgs(ex.Message));
            }
        }
        public T AddTaskToQueueAndRun<T>(Task<T> task)
        {
            AddTaskToQueueAndRun((Task)task);

            // A failed task has raised FatalError by now. There is no result to return, so its
            // exception goes on to the caller.
            return task.GetAwaiter().GetResult();
        }
        public string SendSerialMessageWithLoggingAndGetResponse(SerialPort port, string message, string name, Logger logger)
        {
            logger.Trace(name + " Sent: " + message);
            port.WriteLine(message);

            string response = port.ReadLine().Trim();

            logger.Trace(name + " Response: " + response);

            return response;
        }

        // private methods
        private void RunQueue()
        {
            // A task that throws keeps its exception for the caller waiting on it, so the worker
            // goes on with the next one.
            foreach (Task task in Queue.GetConsumingEnumerable())
                task.RunSynchronously();
        }

        // dispose
        public void Dispose()
        {
            // The tasks already queued still run before the worker ends.
            Queue.CompleteAdding();
            Worker.Join();
        }
    }
}
