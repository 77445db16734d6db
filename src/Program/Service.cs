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
        // Start and Stop run on worker tasks so the service control callbacks return at once.
        Task.Run(_stateManager.Start);
    }

    protected override void OnStop()
    {
        Task.Run(_stateManager.Stop);
    }
}
