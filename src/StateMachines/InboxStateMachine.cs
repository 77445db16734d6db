/*
 * Runs the inbox handler's steps on a dedicated thread, in a fixed loop of WaitOrContinue,
 * WriteInbox and FetchData, logging entry to and exit from each. Program.Globals.Terminating is
 * checked only between whole passes, so Stop ends a blocked wait by interrupting the thread
 * instead. Any exception other than the interrupt is logged and ends the thread for good, with no
 * restart.
 */
using IxnoMex.ELog.StateHandlers;
using Serilog;
using System.Threading;

namespace IxnoMex.ELog.StateMachines
{
    public class InboxStateMachine: IStateMachine
    {
        private readonly IInboxStateHandler _inboxStateHandler;
        private readonly Thread _transferThread;
        private readonly ILogger _logger;

        public InboxStateMachine(IInboxStateHandler inboxStateHandler, ILogger logger)
        {
            _logger = logger;
            _inboxStateHandler = inboxStateHandler;
            _transferThread = new Thread(ThreadContext);
        }

        public void Start()
        {
            _transferThread.Start();
        }

        public void Stop()
        {
            _transferThread.Interrupt();
        }

        private void State(string name, System.Action<IInboxStateHandler> action)
        {
            _logger.Information($"Entering state: {name}");
            action.Invoke(_inboxStateHandler);
            _logger.Information($"Leaving state: {name}");
        }

        private void ThreadContext()
        {
            try
            {
                while (!Program.Globals.Terminating)
                {
                    // This order lets a batch drain: while the last fetched response still carries
                    // an rxid, WaitOrContinue returns without waiting. WriteInbox then stores that
                    // message, and FetchData asks for the next one. Only an empty rxid makes the
                    // next pass block on the ping event.
                    State("WaitOrContinue", (h) => h.WaitOrContinue());
                    State("WriteInbox", (h) => h.WriteInbox());
                    State("FetchData", (h) => h.FetchData());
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
