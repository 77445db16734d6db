using System.ServiceProcess;
using System.Threading.Tasks;

namespace IxnoMex.ELog.Program;

public class Service : ServiceBase
{
    private readonly IStateManager _stateManager;

    public Service(IStateManager stateManager)
    {
        _stateManager = stateManager;
    }

    protected override void OnStart(string[] args)
    {
        Globals.CommandLineArguments = args;
        // Start runs on a worker task so the start callback returns at once; Stop runs before the
        // stop callback returns, so the shutdown work is done before the process ends.
        Task.Run(_stateManager.Start);
    }

    protected override void OnStop()
    {
        _stateManager.Stop();
    }
}
