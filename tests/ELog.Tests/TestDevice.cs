using IxnoMex.ELog.Config;
using IxnoMex.ELog.Program;
using IxnoMex.ELog.Stubs;
using Serilog;

namespace IxnoMex.ELog.Tests;

/// <summary>
/// The device stand-in on a free port, and the program's folders, in one temporary folder.
/// </summary>
public sealed class TestDevice : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("elog").FullName;
    public string DeviceDir => Path.Join(Dir, "device");
    public string Inbox => Path.Join(Dir, "inbox");
    public string Outbox => Path.Join(Dir, "outbox");
    public string Status => Path.Join(Dir, "status");
    public string StateFile => Path.Join(Dir, ".state");
    public Cp2000DeviceServer Device { get; }

    public TestDevice()
    {
        Device = new Cp2000DeviceServer(0, DeviceDir);
        Device.Start();
        File.WriteAllText(Path.Join(DeviceDir, "status.json"), """{"gps":{"lat":59.1234,"lon":24.5},"sig":4,"speed":12.5,"course":270}""");
    }

    /// <summary>
    /// Extra arguments go after the defaults.
    /// </summary>
    public string[] Args(params string[] extra) =>
        new[] { "-e", $"127.0.0.1:{Device.Port}", "-i", Inbox, "-o", Outbox, "-s", Status, "-f", StateFile, "-t", "100", "--ScanInterval", "100" }
            .Concat(extra).ToArray();

    public ConfigManager Config(params string[] extra)
    {
        Globals.CommandLineArguments = Args(extra);
        var config = new ConfigManager();
        // The folders are created after ConfigManager is built.
        Directory.CreateDirectory(Inbox);
        Directory.CreateDirectory(Outbox);
        Directory.CreateDirectory(Status);
        return config;
    }

    public static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        // Polls every 50 ms until the condition holds or the time runs out.
        while (!condition() && DateTime.Now < until)
        {
            Thread.Sleep(50);
        }

        // The condition is checked once more after the loop, so one met at the deadline still
        // passes.
        Xunit.Assert.True(condition(), "condition not met in time");
    }

    /// <summary>
    /// Stops a state machine as StateManager does, and lets its thread end.
    /// </summary>
    public static void Stop(IxnoMex.ELog.StateMachines.IStateMachine machine)
    {
        // Terminating is set before Stop, as StateManager does. The sleep gives the machine's
        // thread time to end.
        Globals.Terminating = true;
        machine.Stop();
        Thread.Sleep(300);
    }

    public void Dispose()
    {
        Device.Dispose();
        Globals.CommandLineArguments = null;
        // Resetting Terminating lets the next test's machines run.
        Globals.Terminating = false;
        Log.CloseAndFlush();
        Directory.Delete(Dir, true);
    }
}
