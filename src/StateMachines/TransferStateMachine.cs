/*
 * Runs the transfer cycle on its own thread: Sync once, scan for a file unless a transfer is being
 * resumed, then repeat the transfer, rename, acknowledgement, completion and rename steps until
 * Program.Globals.Terminating is set. Stop interrupts the thread, which ends a blocking wait with
 * an exception caught at the top; any other exception is logged and also ends the thread.
 */
using IxnoMex.ELog.StateHandlers;
using Serilog;

namespace IxnoMex.ELog.StateMachines;


/// <summary>
/// The main state machine in this program
/// </summary>
public class TransferStateMachine : IStateMachine
{
    private readonly ITransferStateHandler _transferStateHandler;
    private readonly Thread _transferThread;
    private readonly ILogger _logger;

    public TransferStateMachine(ITransferStateHandler transferStateHandler, ILogger logger)
    {
        _logger = logger;
        _transferStateHandler = transferStateHandler; 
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
    
    /// <summary>
    /// If the action throws, the leaving message is not logged and the exception reaches
    /// ThreadContext.
    /// </summary>
    private void State(string name, Action<ITransferStateHandler> action)
    {
        _logger.Information($"Entering state: {name}");
        action(_transferStateHandler);
        _logger.Information($"Leaving state: {name}");
    }
    
    private void ThreadContext()
    {
        try
        {
            State("Sync", h => h.Sync());

            // When resuming, Sync has already set Filename, so the scan is skipped.
            if (!_transferStateHandler.Resume)
            {
                State("WaitForFile", h => h.WaitForNewFile());
            }

            // Terminating is checked only at the start of each cycle.
            while (!Program.Globals.Terminating)
            {
                // TransferFile resets CurrentChunkPart to 0 (chunk 1), so only the resumed file
                // starts at a later chunk.
                State("TransferFile", h => h.TransferFile(h.Filename, h.CurrentChunkPart));
                State("ChangeStatusToSent", h => h.ChangeStatusToSent());
                State("WaitForSentAck", h => h.WaitForSentAck());
                State("WaitForTransferCompletion", h => h.WaitForTransferCompletion());
                State("ChangeStatusToReceived", h => h.ChangeStatusToReceived());
                State("WaitForFile", h => h.WaitForNewFile());
            }
        }
        catch (ThreadInterruptedException)
        {
            _logger.Debug("Interrupted thread by exception");
        }
        catch (Exception e)
        {
            _logger.Error(e, "Uncaught exception");
        }
    }
}
