/*
 * Builds the program's settings by reflection over attribute-marked properties, then installs the
 * global Serilog logger. Property initializers give the defaults. The constructor parses the
 * command line first, only to learn the JSON file name, and then applies the JSON file, the
 * environment variables and finally the command-line values, so a later source overwrites an
 * earlier one. Every text value passes through SetValue, which converts it to the target type or
 * maps an output name to an output object. Help output ends construction with
 * GracefulAbortException, and bad input ends it with ConfigException; the caller turns both into a
 * process exit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using IxnoMex.ELog.Program;
using IxnoMex.ELog.StatusOutputTypes;
using Serilog;
using Serilog.Events;

namespace IxnoMex.ELog.Config;

public class ConfigManager
{
    /// <summary>
    /// Read by Entry to decide whether --service may start a Windows service.
    /// </summary>
    public static bool IsWindows => OperatingSystem.IsWindows();

    [ConfigJson(nameof(Endpoint))]
    [ConfigArg("e", nameof(Endpoint), "The endpoint (ip) of the CP-2000 device", "IP", acceptedValueType: typeof(string))]
    [ConfigEnv("ELOG_ENDPOINT")]
    public string Endpoint { get; set; }

    [ConfigJson(nameof(ComPort))]
    [ConfigArg("p", nameof(ComPort), "Optional com port override (note: Windows only)", "PORT", optionalArgument: true, acceptedValueType: typeof(string))]
    [ConfigEnv("ELOG_COMPORT")]
    public string ComPort { get; set; }

    /// <summary>
    /// The AcceptedValueType makes text convert to uint, so a negative value such as -1 fails
    /// conversion and is reported as invalid.
    /// </summary>
    [ConfigJson(nameof(BaudRate))]
    [ConfigArg("b", nameof(BaudRate), "Optional com port baud rate override (note: Windows only)", "BAUD", optionalArgument: true, acceptedValueType: typeof(uint))]
    [ConfigEnv("ELOG_COMBAUD")]
    public uint BaudRate { get; set; } = 9600;

    /// <summary>
    /// SendHttpData uses this as the number of bytes per chunk; a file's chunk count is its length
    /// divided by this value, rounded up.
    /// </summary>
    [ConfigJson(nameof(ChunkSize))]
    [ConfigArg("c", nameof(ChunkSize), "Chunk size of the CP-2000 device (typically 128)", "BYTES", acceptedValueType: typeof(int))]
    [ConfigEnv("ELOG_CHUNKSIZE")]
    public int ChunkSize { get; set; } = 128;

    [ConfigJson(nameof(InboxDirectory))]
    [ConfigArg("i", nameof(InboxDirectory), "Directory where incoming message data is stored", "PATH", acceptedValueType: typeof(string))]
    [ConfigEnv("ELOG_INBOX")]
    public string InboxDirectory { get; set; } = "inbox";

    [ConfigJson(nameof(MessageFormat))]
    [ConfigArg("m", nameof(MessageFormat), "Format (date/time, dashes etc) of incoming message file name", "FORMAT", optionalArgument: true, acceptedValueType: typeof(string))]
    [ConfigEnv("ELOG_MESSAGEFORMAT")]
    public string MessageFormat { get; set; }

    [ConfigJson(nameof(OutboxDirectory))]
    [ConfigArg("o", nameof(OutboxDirectory), "Directory where outgoing message data is stored", "PATH", acceptedValueType: typeof(string))]
    [ConfigEnv("ELOG_OUTBOX")]
    public string OutboxDirectory { get; set; } = "outbox";

    [ConfigJson(nameof(StatusDirectory))]
    [ConfigArg("s", nameof(StatusDirectory), "Directory where status files will be placed", "PATH", acceptedValueType: typeof(string))]
    [ConfigEnv("ELOG_STATUS")]
    public string StatusDirectory { get; set; } = "status";

    [ConfigJson(nameof(StatusFile))]
    [ConfigArg(null, nameof(StatusFile), "File name of the status file", "NAME", acceptedValueType: typeof(string))]
    [ConfigEnv("ELOG_STATUSFILE")]
    public string StatusFile { get; set; } = "status.csv";

    [ConfigJson(nameof(StatusInterval))]
    [ConfigArg("t", nameof(StatusInterval), "Frequency in milliseconds that will be used to query the status from the device", "MS", acceptedValueType: typeof(int))]
    [ConfigEnv("ELOG_STATUSINTERVAL")]
    public int StatusInterval { get; set; } = 500;

    /// <summary>
    /// Text for this property is not converted like the others; SetValue maps the name to an output
    /// object, and the default writes CSV.
    /// </summary>
    [ConfigArg("x", nameof(StatusOutputType), "Output type of status file. Valid values: csv, json, stringjson", "TYPE", acceptedValueType: typeof(string))]
    [ConfigJson(nameof(StatusOutputType))]
    [ConfigEnv("ELOG_STATUS_OUTPUT_TYPE")]
    public IStatusOutput StatusOutputType { get; set; } = new StatusOutputCsv();

    /// <summary>
    /// Zero or less turns rotation off in StatusStateHandler.RotateFile.
    /// </summary>
    [ConfigJson(nameof(StatusRotationEntries))]
    [ConfigArg("r", nameof(StatusRotationEntries), "Amount of status file entries when rotation is required, or '0' to disable", "RCOUNT", acceptedValueType: typeof(int))]
    [ConfigEnv("ELOG_STATUSROTATE")]
    public int StatusRotationEntries { get; set; }

    /// <summary>
    /// Zero or less keeps every rotated file, because CleanupRotatedFiles returns at once.
    /// </summary>
    [ConfigJson(nameof(StatusRotations))]
    [ConfigArg("u", nameof(StatusRotations), "Amount of status file rotations to keep, or '0' to keep everything", "ROTATIONS", acceptedValueType: typeof(int))]
    [ConfigEnv("ELOG_STATUSROTATIONS")]
    public int StatusRotations { get; set; }

    /// <summary>
    /// This is a bool with no optional argument, so the bare option always means true and no value
    /// can follow it on the command line. When it is set, ChangeStatusToReceived renames from .sent
    /// instead of .sentack.
    /// </summary>
    [ConfigJson(nameof(SkipSentAck))]
    [ConfigArg("k", nameof(SkipSentAck), "Skip '.sentack' file when sending EDAC messages")]
    [ConfigEnv("ELOG_SKIPSENTACK")]
    public bool SkipSentAck { get; set; }

    /// <summary>
    /// Has no short name, so it can only be given as --ScanInterval.
    /// </summary>
    [ConfigJson(nameof(ScanInterval))]
    [ConfigArg(null, nameof(ScanInterval), "Interval (ms) in checking for new files in inbox/outbox directories", acceptedValueType: typeof(int))]
    [ConfigEnv("ELOG_INOUTSCANINTERVAL")]
    public int ScanInterval { get; set; } = 250;

    [ConfigJson(nameof(StatusFileWriteMode))]
    [ConfigArg(null, nameof(StatusFileWriteMode), "'append' = Append new lines to the status file. 'in-place' = Put new line at the beginning of the status file", acceptedValueType: typeof(string))]
    [ConfigEnv("ELOG_STATUSFILEMODE")]
    public string StatusFileWriteMode { get; set; } = "append";

    /// <summary>
    /// Not a setting of its own: it has no attributes, so every reading loop skips it, and the
    /// constructor derives it from StatusFileWriteMode at the end.
    /// </summary>
    public bool StatusAppend { get; set; }

    [ConfigJson(nameof(AckDirectory))]
    [ConfigArg("a", nameof(AckDirectory), "Directory where incoming messages in the inbox will be acknowledged by creating a skeleton message file in the outbox directory, or '.' to disable", "PATH", acceptedValueType: typeof(string))]
    [ConfigEnv("ELOG_ACKS")]
    public string AckDirectory { get; set; }

    /// <summary>
    /// OutboxStateHandler writes the name of the file being sent here and reads it back in Sync to
    /// resume.
    /// </summary>
    [ConfigJson(nameof(StateFile))]
    [ConfigArg("f", nameof(StateFile), "File path where state (resume) file will be saved", "FILENAME", acceptedValueType: typeof(string))]
    [ConfigEnv("ELOG_STATEFILE")]
    public string StateFile { get; set; } = ".state";

    /// <summary>
    /// Null or empty turns file logging off in ConfigureLogging.
    /// </summary>
    [ConfigJson(nameof(LogDirectory))]
    [ConfigArg("l", nameof(LogDirectory), "Directory where logging messages are stored", "PATH", acceptedValueType: typeof(string))]
    [ConfigEnv("ELOG_LOGS")]
    public string LogDirectory { get; set; }

    /// <summary>
    /// Because the argument is optional, --LogToConsole alone means true, and when it is followed
    /// by the exact word true or false it takes that word.
    /// </summary>
    [ConfigJson(nameof(LogToConsole))]
    [ConfigArg(null, nameof(LogToConsole), "Enable logging to console", optionalArgument: true)]
    [ConfigEnv("ELOG_LOGCONSOLE")]
    public bool LogToConsole { get; set; }

    /// <summary>
    /// Given in megabytes and multiplied by 1024 * 1024 for the file sink, so 10 becomes 10485760
    /// bytes.
    /// </summary>
    [ConfigJson(nameof(LogFileSizeThreshold))]
    [ConfigArg(null, nameof(LogFileSizeThreshold), "Threshold (in MBs) for log file size that will trigger log file rotation", optionalArgument: false)]
    [ConfigEnv("ELOG_LOGFILESIZETHRESHOLD")]
    public int LogFileSizeThreshold { get; set; } = 10;

    /// <summary>
    /// Given in minutes; ConfigureLogging raises values below 1 to 1.
    /// </summary>
    [ConfigJson(nameof(LogFileMaxAge))]
    [ConfigArg(null, nameof(LogFileMaxAge), "Max file age (minutes) of a log file before it is rotated", optionalArgument: false)]
    [ConfigEnv("ELOG_LOGMAXFILEAGE")]
    public int LogFileMaxAge { get; set; } = 60;

    /// <summary>
    /// ConfigureLogging parses this case-insensitively as a Serilog LogEventLevel name.
    /// </summary>
    [ConfigJson(nameof(LogLevel))]
    [ConfigArg(null, nameof(LogLevel), "Minimum log level used", optionalArgument: false)]
    [ConfigEnv("ELOG_LOGLEVEL")]
    public string LogLevel { get; set; } = "Information";

    /// <summary>
    /// Only the command line can set this, because it has neither a JSON nor an environment
    /// attribute.
    /// </summary>
    [ConfigArg(null, nameof(JsonConfigFile), "JSON file with settings, keyed by the long option names", "FILE", acceptedValueType: typeof(string))]
    public string JsonConfigFile { get; set; }

    /// <summary>
    /// Reads the settings, lowest first: the defaults, the JSON file, the environment, the command
    /// line; then sets up logging.
    /// </summary>
    public ConfigManager()
    {
        // Returns every public property, including IsWindows and StatusAppend; each loop below
        // filters by its own attribute, so those two are passed over.
        var properties = GetType().GetProperties();
        // A null argument array is treated as no arguments.
        var args = Globals.CommandLineArguments ?? Array.Empty<string>();

        // Help is checked before any parsing, so -h still works next to an unknown option or a bad
        // value.
        if (args.Contains("-h") || args.Contains("--help"))
        {
            PrintHelp(properties);
            throw new GracefulAbortException();
        }

        // Parsed now but applied last. An unknown option or a missing value throws here, before
        // any file is read.
        var fromArgs = ReadArguments(properties, args);

        // The JSON file is named on the command line, so its option is taken before the file is read.
        JsonConfigFile = fromArgs.LastOrDefault(a => a.Property.Name == nameof(JsonConfigFile)).Value;

        // Without the option, LastOrDefault returns a default tuple whose Value is null, so no
        // file is read. If the option is repeated, the last one wins.
        if (JsonConfigFile != null)
        {
            ReadJsonFile(properties);
        }

        // Only non-empty variables count, so an unset or empty variable leaves the earlier value
        // in place.
        foreach (var property in properties)
        {
            var env = property.GetCustomAttribute<ConfigEnvAttribute>();
            var value = env == null ? null : Environment.GetEnvironmentVariable(env.Name);
            if (!string.IsNullOrEmpty(value))
            {
                SetValue(property, value, "environment variable " + env.Name);
            }
        }

        // Applied in command-line order, so a repeated option ends with its last value.
        foreach (var (property, value, source) in fromArgs)
        {
            SetValue(property, value, source);
        }

        // Only the two exact, case-sensitive words are accepted. This check runs after all sources
        // are read, so any source can supply the value.
        StatusAppend = StatusFileWriteMode switch
        {
            "append" => true,
            "in-place" => false,
            _ => throw new ConfigException($"Invalid value '{StatusFileWriteMode}' for {nameof(StatusFileWriteMode)}: use 'append' or 'in-place'")
        };

        // Runs last, so logging sees the final LogLevel, LogToConsole and LogDirectory.
        ConfigureLogging();
    }

    /// <summary>
    /// Walks the arguments once and returns each recognized option with its raw text and a source
    /// label, converting nothing. For example, -c 64 --LogToConsole gives (ChunkSize, "64") and
    /// (LogToConsole, "true").
    /// </summary>
    private static List<(PropertyInfo Property, string Value, string Source)> ReadArguments(PropertyInfo[] properties, string[] args)
    {
        var result = new List<(PropertyInfo, string, string)>();
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Skipped here so that it is not reported as an unknown option.
            if (arg == "--service")
            {
                // Read by Entry.
                continue;
            }

            // Matches -X against ShortName or --Name against LongName, case-sensitively. Every
            // argument that is not consumed as a value must be an option, so a stray word throws.
            var property = properties.FirstOrDefault(p => p.GetCustomAttribute<ConfigArgAttribute>() is { } a
                && ((a.ShortName != null && arg == "-" + a.ShortName) || arg == "--" + a.LongName));
            if (property == null)
            {
                throw new ConfigException($"Unknown option: {arg}");
            }

            var attribute = property.GetCustomAttribute<ConfigArgAttribute>();
            // Null when this is the last argument.
            var next = i + 1 < args.Length ? args[i + 1] : null;
            var source = $"option {arg} ({property.Name})";

            // A flag is detected by its effective type, the same test SetValue and PrintHelp use.
            if ((attribute.AcceptedValueType ?? property.PropertyType) == typeof(bool))
            {
                // A flag: alone it means true; with an optional argument it may say true or false.
                var explicitValue = attribute.OptionalArgument && (next == "true" || next == "false");
                result.Add((property, explicitValue ? args[++i] : "true", source));
            }
            else if (next != null && !(next.Length > 1 && next[0] == '-' && !char.IsDigit(next[1])))
            {
                result.Add((property, args[++i], source));
            }
            else if (!attribute.OptionalArgument)
            {
                throw new ConfigException($"Missing value for {source}");
            }
        }

        return result;
    }

    /// <summary>
    /// Applies the JSON file's top-level keys to properties by their ConfigJson names, matched
    /// case-sensitively through TryGetProperty. Keys that match no property are ignored.
    /// </summary>
    private void ReadJsonFile(PropertyInfo[] properties)
    {
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(JsonConfigFile));
            // The clone keeps the root element usable after the document is disposed at the end of
            // this block.
            root = document.RootElement.Clone();
        }
        catch (Exception ex)
        {
            // A missing file, a read error and invalid JSON all become one ConfigException with
            // the original as its inner exception, which StateManager prints.
            throw new ConfigException($"Failed to read JSON config file '{JsonConfigFile}'", ex);
        }

        foreach (var property in properties)
        {
            var json = property.GetCustomAttribute<ConfigJsonAttribute>();
            // A root that is not a JSON object is ignored, with no error.
            if (json != null && root.ValueKind == JsonValueKind.Object && root.TryGetProperty(json.Name, out var element))
            {
                // Strings are passed without quotes. Any other kind passes its raw JSON text, such
                // as 128 or true, which SetValue converts like command-line text.
                var value = element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
                SetValue(property, value, $"JSON key {json.Name} in '{JsonConfigFile}'");
            }
        }
    }

    /// <summary>
    /// Converts one text value to the property's effective type, which is AcceptedValueType if set
    /// and the property type otherwise, and assigns it. Conversion errors become a ConfigException
    /// that names the source.
    /// </summary>
    private void SetValue(PropertyInfo property, string value, string source)
    {
        if (property.PropertyType == typeof(IStatusOutput))
        {
            // Matched case-insensitively, so JSON and json both select the Json output.
            property.SetValue(this, value.ToLowerInvariant() switch
            {
                "csv" => new StatusOutputCsv(),
                "json" => new Json(),
                "stringjson" => new StringJson(),
                _ => throw new ConfigException($"Invalid value '{value}' for {source}: use csv, json or stringjson")
            });
            return;
        }

        var type = property.GetCustomAttribute<ConfigArgAttribute>()?.AcceptedValueType ?? property.PropertyType;
        try
        {
            // Uses the invariant culture, so decimals use '.'. For bool, true or False are
            // accepted in any case, but 1 fails and becomes a ConfigException.
            property.SetValue(this, Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
        {
            throw new ConfigException($"Invalid value '{value}' for {source}", ex);
        }
    }

    /// <summary>
    /// Prints one line for each property that has a ConfigArg attribute, in the order GetProperties
    /// returns them. It then prints the two options handled outside this class.
    /// </summary>
    private static void PrintHelp(PropertyInfo[] properties)
    {
        Console.WriteLine("Usage: ELog [options]");
        Console.WriteLine();
        foreach (var property in properties)
        {
            var arg = property.GetCustomAttribute<ConfigArgAttribute>();
            if (arg == null)
            {
                continue;
            }

            // Options without a short name are indented four spaces so the long names line up.
            var names = (arg.ShortName != null ? "-" + arg.ShortName + ", " : "    ") + "--" + arg.LongName;
            if ((arg.AcceptedValueType ?? property.PropertyType) != typeof(bool))
            {
                var argumentName = arg.ArgumentName ?? "VALUE";
                // Optional values appear in brackets, for example -p, --ComPort [PORT]; flags show
                // no value at all.
                names += arg.OptionalArgument ? $" [{argumentName}]" : " " + argumentName;
            }

            var env = property.GetCustomAttribute<ConfigEnvAttribute>();
            // The names column is padded to 34 characters so the help texts start in one column.
            Console.WriteLine($"  {names,-34} {arg.HelpText}" + (env != null ? $" (env: {env.Name})" : ""));
        }

        Console.WriteLine($"  {"    --service",-34} Run as a Windows service (Windows only)");
        Console.WriteLine($"  {"-h, --help",-34} Show this help");
    }

    /// <summary>
    /// Builds a new Serilog logger from the final settings and makes it the global Log.Logger.
    /// Every line includes a Context property, which StateManager sets for each state machine.
    /// </summary>
    private void ConfigureLogging()
    {
        // Enum.TryParse also accepts numbers, so IsDefined rejects numbers outside the enum. For
        // example, 7 is rejected, while 2 is accepted as Information.
        if (!Enum.TryParse<LogEventLevel>(LogLevel, ignoreCase: true, out var level) || !Enum.IsDefined(level))
        {
            throw new ConfigException($"Invalid value '{LogLevel}' for {nameof(LogLevel)}: use Verbose, Debug, Information, Warning, Error or Fatal");
        }

        const string template = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [{Context}] {Message:lj}{NewLine}{Exception}";
        var configuration = new LoggerConfiguration().MinimumLevel.Is(level);

        if (LogToConsole)
        {
            configuration.WriteTo.Console(outputTemplate: template);
        }

        if (!string.IsNullOrEmpty(LogDirectory))
        {
            // Each age period gets its own file, named by the period's start; the file sink also
            // rolls a file over when it passes the size threshold.
            var started = DateTime.Now;
            // Values below one minute become one, so the period used in the division below is
            // never zero.
            var maxAge = TimeSpan.FromMinutes(Math.Max(1, LogFileMaxAge));
            // The map key is the start of the period an event falls in: started plus the number of
            // whole periods elapsed. For example, if started is 10:00 with 60-minute periods, an
            // event at 11:30 floors 1.5 to 1 and goes to the 11:00 file. Because sinkMapCountLimit
            // is 1, only the newest period's file sink stays open.
            configuration.WriteTo.Map(
                e => started + maxAge * Math.Floor((e.Timestamp.LocalDateTime - started) / maxAge),
                (period, sink) => sink.File(Path.Join(LogDirectory, $"elog-{period:yyyyMMdd-HHmmss}.log"),
                    outputTemplate: template,
                    fileSizeLimitBytes: LogFileSizeThreshold * 1024L * 1024L,
                    rollOnFileSizeLimit: true),
                sinkMapCountLimit: 1);
        }

        // Flushes and disposes the previous global logger before it is replaced, so buffered
        // events are written.
        Log.CloseAndFlush();
        Log.Logger = configuration.CreateLogger();
    }
}
