/*
 * Keeps status data up to date on a dedicated thread. One rotation and cleanup run first. After
 * that, each loop pass fetches data, processes time files, rotates and cleans up again, writes
 * stats and then waits. Every step goes through State, which logs entry and exit. Stop interrupts
 * the thread, and the resulting ThreadInterruptedException ends it quietly. Any other exception is
 * logged and also stops the loop, with no retry.
 */
using IxnoMex.ELog.StateHandlers;
using Serilog;
using System.Threading;

namespace IxnoMex.ELog.StateMachines
{
    public class StatusStateMachine : IStateMachine
    {
        private readonly IStatusStateHandler _statusStateHandler;
        private readonly ILogger _logger;
        private readonly Thread _statusThread;

        public StatusStateMachine(IStatusStateHandler statusStateHandler, ILogger logger)
        {
            _statusStateHandler = statusStateHandler;
            _logger = logger;
            _statusThread = new Thread(ThreadContext);
        }

        public void Start()
        {
            _statusThread.Start();
        }

        public void Stop()
        {
            _statusThread.Interrupt();
        }

        private void State(string name, System.Action<IStatusStateHandler> action)
        {
            _logger.Information($"Entering state: {name}");
            action.Invoke(_statusStateHandler);
            _logger.Information($"Leaving state: {name}");
        }

        private void ThreadContext()
        {
            try
            {
                // Running rotation and cleanup before the loop applies them to whatever status
                // file already exists, before the first fetch adds to it.
                State("RotateFile", (h) => h.RotateFile());
                State("CleanupRotatedFiles", (h) => h.CleanupRotatedFiles());

                while (!Program.Globals.Terminating)
                {
                    State("FetchData", (h) => h.FetchData());
                    State("ProcessTimeFiles", (h) => h.ProcessTimeFiles());
                    // Rotation reads the entry count that the previous pass's WriteStats left;
                    // nothing writes the status file in between, so it is the file's own count.
                    State("RotateFile", (h) => h.RotateFile());
                    State("CleanupRotatedFiles", (h) => h.CleanupRotatedFiles());
                    State("WriteStats", (h) => h.WriteStats());
                    // Terminating is checked only after Wait returns. An interrupt from Stop is
                    // what ends the loop during the wait.
                    State("Wait", (h) => h.Wait());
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
