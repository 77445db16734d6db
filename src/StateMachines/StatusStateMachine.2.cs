using IxnoMex.ELog.DataModels;
using IxnoMex.ELog.StateHandlers;
using Serilog;

namespace IxnoMex.ELog.StateMachines;

public class StatusStateMachine : StateMachineBase
{
    /// <summary>
    /// Status state machine does not have any state handlers, because its logic is very specific.
    /// As such, its implementation is simpler and is not based on the base class defining the
    /// state handling functionality.
    /// </summary>
    public StatusStateMachine(IStateHandler stateHandler, ILogger logger)
        : base(stateHandler, logger) { }

    public void RunOnce()
    {
            /*
             * No state management, just progress through the steps linearly
             */
            IStatusStateHandler handler = (IStatusStateHandler)_stateHandler;

            _logger.Information("Starting " + handler.GetType().Name);

            // State handling
            while (!Program.Globals.Terminating)
            {
                // FetchData must run first: the later steps read the response it stores.
                handler.FetchData();
                handler.ProcessTimeFiles();
                handler.WriteStats();
                // Rotation uses the entry count set by WriteStats in the same pass.
                handler.RotateFile();
                handler.CleanupRotatedFiles();
                // Polling pace is StatusInterval plus the time the pass took.
                handler.Wait();
            }

            _logger.Information("Done with " + handler.GetType().Name);
    }
}
