using System;
using System.Linq;
using System.Threading;
using IxnoMex.ELog.Config;

namespace IxnoMex.ELog.Program;

public static class Entry
{
    public static void Main(string[] args)
    {
        Globals.CommandLineArguments = args;

        IStateManager stateManager = new StateManager();

        // Runs as a Windows service only with "--service" on Windows; otherwise as a console app
        // until Ctrl+C.
        if (Environment.GetCommandLineArgs().Contains("--service") && ConfigManager.IsWindows)
        {
            try
            {
                System.ServiceProcess.ServiceBase.Run(new Service(stateManager));
            }
            catch (PlatformNotSupportedException)
            {
                Console.WriteLine("The --service flag is only supported on Windows");
                Environment.Exit(exitCode: 1);
            }
        }
        else
        {
            var mre = new ManualResetEvent(false);

            stateManager.Start();

            // The handler cancels Ctrl+C's default handling, which would end the process at once,
            // and releases the wait so the state machines are stopped.
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                mre.Set();
            };

            mre.WaitOne();

            stateManager.Stop();
        }
    }
}
