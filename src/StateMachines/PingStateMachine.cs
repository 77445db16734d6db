/*
 * Runs the ping handler on a dedicated thread, repeating WaitForFile and then SendRequest with
 * entry and exit logging around each step. Stop interrupts the thread, and the resulting
 * ThreadInterruptedException is caught and logged at debug level. Any other exception is logged as
 * an error and ends the thread.
 */
using IxnoMex.ELog.StateHandlers;
using Serilog;
using System.Threading;

namespace IxnoMex.ELog.StateMachines
{
    public class PingStateMachine : IStateMachine
    {
        private readonly IPingStateHandler _pingStateHandler;
        private readonly ILogger _logger;
        private readonly Thread _pingThread;

        public PingStateMachine(IPingStateHandler statusStateHandler, ILogger logger)
        {
            _pingStateHandler = statusStateHandler;
            _logger = logger;
            _pingThread = new Thread(ThreadContext);
        }

        public void Start()
        {
            _pingThread.Start();
        }

        public void Stop()
        {
            _pingThread.Interrupt();
        }

        private void State(string name, System.Action<IPingStateHandler> action)
        {
            _logger.Information($"Entering state: {name}");
            action.Invoke(_pingStateHandler);
            _logger.Information($"Leaving state: {name}");
        }

        private void ThreadContext()
        {
            try
            {
                // Terminating is read only after SendRequest returns. If WaitForFile is parked in
                // a blocking wait, only Stop's interrupt ends the thread.
                while (!Program.Globals.Terminating)
                {
                    // Wait for a file with ready-status
                    State("WaitForFile", (h) => h.WaitForFile());

                    // Send ping request
                    State("SendRequest", (h) => h.SendRequest());
                }
            }
            catch (ThreadInterruptedException)
            {
                _logger.Debug("Interrupted thread by exception");
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "Uncaught exception");
            }
        }
    }
}
