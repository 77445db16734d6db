using IxnoMex.ELog.DataModels;
using IxnoMex.ELog.Program;
using IxnoMex.ELog.StateHandlers;
using Serilog;

namespace IxnoMex.ELog.StateMachines;

public class OutboxStateMachine : StateMachineBase
{
    /// <summary>
    /// Outbox state machine does not have any state handlers, because its logic is very specific.
    /// As such, its implementation is simpler and is not based on the base class defining the
    /// state handling functionality.
    /// </summary>
    public OutboxStateMachine(IStateHandler stateHandler, ILogger logger)
        : base(stateHandler, logger) { }

    /// <summary>
    /// Resume runs once before the loop; each loop pass then sends one outbox file fully.
    /// </summary>
    public void RunOnce()
    {
            /*
             * No state management, just progress through the steps linearly
             */
            IOutboxStateHandler handler = (IOutboxStateHandler)_stateHandler;

            _logger.Information("Starting " + handler.GetType().Name);

            // Pre-state handling
            handler.Sync();

            // A resumed transfer sends the remaining chunks only, then goes through the same
            // rename and completion steps as any other file.
            if (handler.Resume)
            {
                _logger.Information("Performing resume");
                handler.TransferFile(handler.Filename, handler.CurrentChunkPart);
                handler.ChangeStatusToSent();
                handler.WaitForSentAck();
                handler.WaitForTransferCompletion();
                handler.ChangeStatusToReceived();
            }

            // State handling
            while (!Globals.Terminating)
            {
                handler.WaitForNewFile();
                // Sending starts at chunk 1, since a partial transfer was handled by the resume
                // step.
                handler.TransferFile(handler.Filename, 1);
                handler.ChangeStatusToSent();
                handler.WaitForSentAck();
                handler.WaitForTransferCompletion();
                handler.ChangeStatusToReceived();
            }

            _logger.Information("Done with " + handler.GetType().Name);
    }
}
