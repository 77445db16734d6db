using System.Diagnostics;
using IxnoMex.ELog.EventHandling;
using IxnoMex.ELog.Program;
using IxnoMex.ELog.StateHandlers;
using IxnoMex.ELog.StatusOutputTypes;
using Serilog;
using Xunit;

namespace IxnoMex.ELog.Tests;

public class StatusJobTests : IDisposable
{
    private readonly TestDevice _device = new();

    public void Dispose() => _device.Dispose();

    private StatusStateHandler Handler(params string[] args) => new(_device.Config(args), Log.Logger, new EventManager());

    [Fact]
    public void AppendCsvWritesDeviceStatusAndAnswersTimeFile()
    {
        var handler = Handler();
        var timeFile = Path.Join(_device.Status, "clock.time");
        File.WriteAllText(timeFile, "");

        // The fetch comes first: the time-file answer and the written line carry the same ts.
        handler.FetchData();
        handler.ProcessTimeFiles();
        handler.WriteStats();
        // Two writes after one fetch append the same entry twice, giving two lines.
        handler.WriteStats();

        var lines = File.ReadAllLines(Path.Join(_device.Status, "status.csv"));
        Assert.Equal(2, lines.Length);
        Assert.Matches(@"^\d{4}-\d\d-\d\dT[\d:]+Z,59.1234,24.5,4,12.5,270$", lines[0]);
        Assert.False(File.Exists(timeFile));
        var ts = lines[0].Split(',')[0];
        // The time file is replaced by its .received file, which holds JSON with the fetched ts.
        Assert.Equal($$"""{"ts":"{{ts}}"}""", File.ReadAllText(timeFile + ".received"));
    }

    [Fact]
    public void InPlaceStringJsonPutsNewestFirstAndKeepsOlderNumbers()
    {
        var handler = Handler("-x", "stringjson", "--StatusFileWriteMode", "in-place", "--StatusFile", "status.json");
        handler.FetchData();
        handler.WriteStats();
        File.WriteAllText(Path.Join(_device.DeviceDir, "status.json"), """{"gps":{"lat":-1.5,"lon":2.25},"sig":1,"speed":0,"course":90}""");
        handler.FetchData();
        handler.WriteStats();

        var entries = new StringJson().ToModels(File.ReadAllText(Path.Join(_device.Status, "status.json")));
        Assert.Equal(2, entries.Count);
        Assert.Equal(-1.5, entries[0].gps.lat);
        Assert.Equal(59.1234, entries[1].gps.lat);
        Assert.Equal(24.5, entries[1].gps.lon);
        Assert.Equal(12.5, entries[1].speed);
    }

    [Fact]
    public void RotatesAtTheLimitAndKeepsNewestRotations()
    {
        // With -r 2 and -u 2, the file is rotated after the second write. Cleanup then leaves two
        // rotated files: the 2021 one and the new one, which sorts after it. The 2020 file goes.
        var handler = Handler("-r", "2", "-u", "2");
        File.WriteAllText(Path.Join(_device.Status, "status.csv.old.2020-01-01_00-00-00"), "");
        File.WriteAllText(Path.Join(_device.Status, "status.csv.old.2021-01-01_00-00-00"), "");
        handler.FetchData();
        handler.WriteStats();
        handler.RotateFile();
        Assert.True(File.Exists(Path.Join(_device.Status, "status.csv")));

        handler.WriteStats();
        handler.RotateFile();
        Assert.False(File.Exists(Path.Join(_device.Status, "status.csv")));

        handler.CleanupRotatedFiles();
        var rotated = Directory.GetFiles(_device.Status).Select(Path.GetFileName).Order().ToArray();
        Assert.Equal(2, rotated.Length);
        Assert.Equal("status.csv.old.2021-01-01_00-00-00", rotated[0]);
        Assert.Equal(2, File.ReadAllLines(Path.Join(_device.Status, rotated[1])).Length);
    }

    [Fact]
    public void ProgramStartsAndWritesStatusUntilStopped()
    {
        Globals.CommandLineArguments = _device.Args();
        var stateManager = new StateManager();
        stateManager.Start();
        var statusFile = Path.Join(_device.Status, "status.csv");
        TestDevice.WaitFor(() => File.Exists(statusFile) && File.ReadAllText(statusFile).Contains(",59.1234,"));
        stateManager.Stop();
        Thread.Sleep(500);
    }

    [Fact]
    public void CtrlCStopsTheStateMachinesBeforeTheProgramEnds()
    {
        // perl puts Ctrl+C's signal back to its default, in case this run inherited it ignored.
        var start = new ProcessStartInfo("perl") { RedirectStandardOutput = true };
        // perl resets SIGINT and then execs ELog. exec keeps the process ID, so the kill below
        // reaches ELog itself.
        foreach (var arg in new[] { "-e", "$SIG{INT} = 'DEFAULT'; exec @ARGV", Path.Join(AppContext.BaseDirectory, "ELog") }.Concat(_device.Args("--LogToConsole")))
        {
            start.ArgumentList.Add(arg);
        }
        using var program = Process.Start(start)!;
        // Reading output asynchronously keeps a full pipe from blocking the child.
        var output = program.StandardOutput.ReadToEndAsync();
        TestDevice.WaitFor(() => File.Exists(Path.Join(_device.Status, "status.csv")));

        // kill -INT stands for Ctrl+C. A clean stop prints the message and exits with 0 within 10
        // s.
        Process.Start("kill", $"-INT {program.Id}")!.WaitForExit();

        Assert.True(program.WaitForExit(10000));
        Assert.Contains("Stopping application..", output.Result);
        Assert.Equal(0, program.ExitCode);
    }
}
