using IxnoMex.ELog.Config;
using IxnoMex.ELog.DataModels;
using IxnoMex.ELog.Program;
using IxnoMex.ELog.StateHandlers;
using Serilog;

namespace IxnoMex.ELog.StateMachines;

public class PingStateMachine : StateMachineBase
{
    /// <summary>
    /// Ping state machine does not have any state handlers, because its logic is very specific.
    /// As such, its implementation is simpler and is not based on the base class defining the
    /// state handling functionality.
    /// </summary>
    public PingStateMachine(IStateHandler stateHandler, ILogger logger)
        : base(stateHandler, logger) { }

    /// <summary>
    /// One test file is answered per pass until termination.
    /// </summary>
    public void RunOnce()
    {
            /*
             * No state management, just progress through the steps linearly
             */
            IPingStateHandler handler = (IPingStateHandler)_stateHandler;

            _logger.Information("Starting " + handler.GetType().Name);

            // State handling
            while (!Globals.Terminating)
            {
                // Blocks until a test file exists, answering ping files meanwhile.
                handler.WaitForFile();
                handler.SendRequest();
            }

            _logger.Information("Done with " + handler.GetType().Name);
    }
}
