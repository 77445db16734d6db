/*
 * Tests ConfigManager. The tests check the order of precedence between the command line, ELOG_
 * environment variables and a JSON file. They also check that help and bad settings end the start,
 * and that the log file follows the chosen level. Arguments, environment variables and the Serilog
 * logger are process-wide, so Dispose resets each of them and deletes the test's temporary folder.
 */
using IxnoMex.ELog.Config;
using IxnoMex.ELog.Program;
using IxnoMex.ELog.StatusOutputTypes;
using Serilog;
using Xunit;

namespace IxnoMex.ELog.Tests;

public class ConfigManagerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("elog-config").FullName;

    public void Dispose()
    {
        Globals.CommandLineArguments = null;
        Environment.SetEnvironmentVariable("ELOG_CHUNKSIZE", null);
        Environment.SetEnvironmentVariable("ELOG_STATUS_OUTPUT_TYPE", null);
        Log.CloseAndFlush();
        Directory.Delete(_dir, true);
    }

    private static ConfigManager Create(params string[] args)
    {
        // The arguments go through Globals.CommandLineArguments before construction, because the
        // constructor takes none.
        Globals.CommandLineArguments = args;
        return new ConfigManager();
    }

    [Fact]
    public void CommandLineBeatsEnvironmentBeatsJsonFile()
    {
        var json = Path.Join(_dir, "elog.json");
        File.WriteAllText(json, """{"Endpoint":"127.0.0.1:8081","ChunkSize":10,"StatusOutputType":"json","StatusFileWriteMode":"append"}""");
        Environment.SetEnvironmentVariable("ELOG_CHUNKSIZE", "20");
        Environment.SetEnvironmentVariable("ELOG_STATUS_OUTPUT_TYPE", "stringjson");

        // Each setting sits at a different set of layers. Endpoint is only in the JSON file.
        // StatusOutputType is in JSON and the environment, and the environment's stringjson wins.
        // ChunkSize is in all three layers, and the command line's 30 beats 20 and 10. Write mode
        // is append in JSON but in-place on the command line.
        var config = Create("--JsonConfigFile", json, "-c", "30", "--StatusFileWriteMode", "in-place", "-k", "--service");

        Assert.Equal("127.0.0.1:8081", config.Endpoint);
        Assert.IsType<StringJson>(config.StatusOutputType);
        Assert.Equal(30, config.ChunkSize);
        Assert.False(config.StatusAppend);
        Assert.True(config.SkipSentAck);
        // No write mode is given anywhere here, yet StatusAppend is true: append is the expected
        // default.
        Assert.True(Create().StatusAppend);
    }

    [Fact]
    public void HelpAbortsGracefullyAndBadSettingsThrow()
    {
        // --help aborts even after other valid options.
        Assert.Throws<GracefulAbortException>(() => Create("-e", "x", "--help"));
        Assert.Contains("--bogus", Assert.Throws<ConfigException>(() => Create("--bogus")).Message);
        // A value that does not parse is reported with the setting's name, and the parse error is
        // kept as the inner exception.
        var bad = Assert.Throws<ConfigException>(() => Create("-c", "abc"));
        Assert.Contains("ChunkSize", bad.Message);
        Assert.IsType<FormatException>(bad.InnerException);
        Assert.Throws<ConfigException>(() => Create("-e"));
        Assert.Throws<ConfigException>(() => Create("--StatusFileWriteMode", "sideways"));
    }

    [Fact]
    public void LogFileHonoursLevelAndShowsContext()
    {
        var logs = Path.Join(_dir, "logs");
        // The level is given as "Information" here and as "debug" below, so both spellings must be
        // accepted.
        Create("-l", logs, "--LogLevel", "Information");
        Log.ForContext("Context", "INBOX").Debug("hidden line");
        Log.ForContext("Context", "INBOX").Information("shown line");
        // Flushing closes the logger so buffered lines reach the file before it is read.
        Log.CloseAndFlush();

        var text = string.Concat(Directory.GetFiles(logs).Select(File.ReadAllText));
        Assert.Contains("[INBOX] shown line", text);
        Assert.DoesNotContain("hidden line", text);

        // The folder is emptied so the second check reads only the new run's output.
        Directory.Delete(logs, true);
        Create("-l", logs, "--LogLevel", "debug");
        Log.Debug("debug line");
        Log.CloseAndFlush();
        Assert.Contains("debug line", string.Concat(Directory.GetFiles(logs).Select(File.ReadAllText)));
    }
}
