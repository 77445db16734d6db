using IxnoMex.ELog.StateHandlers;
using Serilog;
using System.Threading;

namespace IxnoMex.ELog.StateMachines
{
    public class OutboxStateMachine : IStateMachine
    {
        private readonly IOutboxStateHandler _outboxStateHandler;
        private readonly Thread _transferThread;
        private readonly ILogger _logger;

        public OutboxStateMachine(IOutboxStateHandler outboxStateHandler, ILogger logger)
        {
            _logger = logger;
            _outboxStateHandler = outboxStateHandler;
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

        private void State(string name, System.Action<IOutboxStateHandler> action)
        {
            _logger.Information($"Entering state: {name}");
            action.Invoke(_outboxStateHandler);
            _logger.Information($"Leaving state: {name}");
        }

        /// <summary>
        /// The handler is synced before anything else so that Resume and CurrentChunkPart reflect
        /// the files on disk.
        /// </summary>
        private void ThreadContext()
        {
            try
            {
                // Check if files needs sync
                State("Sync", (h) => h.Sync());
                // When resuming, the file the handler already holds is transferred first, with no
                // wait for a new file.
                if (!_outboxStateHandler.Resume)
                {
                    // Find new file
                    State("WaitForNewFile", (h) => h.WaitForNewFile());
                }

                // Each pass handles one file from transfer through the received status, and it
                // must end holding the next file, because TransferFile uses h.Filename at the top
                // of the loop.
                while (!Program.Globals.Terminating)
                {
                    // Start transfer file - Here we jump back if we want to send the remaining chunks of the file
                    // CurrentChunkPart is the resumed chunk after Sync and 0 (chunk 1) once a transfer ended.
                    State("TransferFile", (h) => h.TransferFile(h.Filename, h.CurrentChunkPart));

                    // Change file status to sent
                    State("ChangeStatusToSent", (h) => h.ChangeStatusToSent());

                    // Wait for ack from the remote system
                    State("WaitForSentAck", (h) => h.WaitForSentAck());

                    // Wait for receive ack from the remote system
                    State("WaitForTransferCompletion", (h) => h.WaitForTransferCompletion());

                    // Change file status to received
                    State("ChangeStatusToReceived", (h) => h.ChangeStatusToReceived());

                    // Find new file
                    State("WaitForNewFile", (h) => h.WaitForNewFile());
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
