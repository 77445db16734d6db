using System;
using System.IO;
using System.Text.Json;
using IxnoMex.ELog.StatusOutputTypes;

namespace IxnoMex.ELog.Config;

public class ConfigManager
{
    public static bool IsWindows => OperatingSystem.IsWindows();

    [ConfigJson(nameof(Endpoint))]
    [ConfigArg("e", nameof(Endpoint), "The endpoint (ip) of the CP-2000 device", "IP", acceptedValueType: typeof(string))]
    [ConfigEnv("ELOG_ENDPOINT")]
    public string Endpoint { get; set; }

    [ConfigJson(nameof(ComPort))]
    [ConfigArg("p", nameof(ComPort), "Optional com port override (note: Windows only)", "PORT", optionalArgument: true, acceptedValueType: typeof(string))]
    [ConfigEnv("ELOG_COMPORT")]
    public string ComPort { get; set; }

    [ConfigJson(nameof(BaudRate))]
    [ConfigArg("b", nameof(BaudRate), "Optional com port baud rate override (note: Windows only)", "BAUD", optionalArgument: true, acceptedValueType: typeof(uint))]
    [ConfigEnv("ELOG_COMBAUD")]
    public uint BaudRate { get; set; } = 9600;

    /// <summary>
    /// Sets how many bytes go into each chunk request, and so how many chunks a file needs.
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

    /// <summary>
    /// Also the retry pause when a status fetch fails.
    /// </summary>
    [ConfigJson(nameof(StatusInterval))]
    [ConfigArg("t", nameof(StatusInterval), "Frequency in milliseconds that will be used to query the status from the device", "MS", acceptedValueType: typeof(int))]
    [ConfigEnv("ELOG_STATUSINTERVAL")]
    public int StatusInterval { get; set; } = 500;

    [ConfigArg("x", nameof(StatusOutputType), "Output type of status file. Valid values: csv, json", "TYPE", acceptedValueType: typeof(string))]
    [ConfigJson(nameof(StatusOutputType))]
    [ConfigEnv("ELOG_STATUS_OUTPUT_TYPE")]
    public IStatusOutput StatusOutputType { get; set; } = new StatusOutputCsv();

    /// <summary>
    /// With 0 the status file grows without limit.
    /// </summary>
    [ConfigJson(nameof(StatusRotationEntries))]
    [ConfigArg("r", nameof(StatusRotationEntries), "Amount of status file entries when rotation is required, or '0' to disable", "RCOUNT", acceptedValueType: typeof(int))]
    [ConfigEnv("ELOG_STATUSROTATE")]
    public int StatusRotationEntries { get; set; }

    /// <summary>
    /// With 0 every rotated file is kept.
    /// </summary>
    [ConfigJson(nameof(StatusRotations))]
    [ConfigArg("u", nameof(StatusRotations), "Amount of status file rotations to keep, or '0' to keep everything", "ROTATIONS", acceptedValueType: typeof(int))]
    [ConfigEnv("ELOG_STATUSROTATIONS")]
    public int StatusRotations { get; set; }

    [ConfigJson(nameof(SkipSentAck))]
    [ConfigArg("k", nameof(SkipSentAck), "Skip '.sentack' file when sending EDAC messages")]
    [ConfigEnv("ELOG_SKIPSENTACK")]
    public bool SkipSentAck { get; set; }

    /// <summary>
    /// Also the retry pause for outbox and ping scans.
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
    /// Has no config attribute; WriteStats uses it to choose append over in-place.
    /// </summary>
    public bool StatusAppend { get; set; }

    [ConfigJson(nameof(AckDirectory))]
    [ConfigArg("a", nameof(AckDirectory), "Directory where incoming messages in the inbox will be acknowledged by creating a skeleton message file in the outbox directory, or '.' to disable", "PATH", acceptedValueType: typeof(string))]
    [ConfigEnv("ELOG_ACKS")]
    public string AckDirectory { get; set; }

    [ConfigJson(nameof(StateFile))]
    [ConfigArg("f", nameof(StateFile), "File path where state (resume) file will be saved", "FILENAME", acceptedValueType: typeof(string))]
    [ConfigEnv("ELOG_STATEFILE")]
    public string StateFile { get; set; } = ".state";

    [ConfigJson(nameof(LogDirectory))]
    [ConfigArg("l", nameof(LogDirectory), "Directory where logging messages are stored", "PATH", acceptedValueType: typeof(string))]
    [ConfigEnv("ELOG_LOGS")]
    public string LogDirectory { get; set; }

    [ConfigJson(nameof(LogToConsole))]
    [ConfigArg(null, nameof(LogToConsole), "Enable logging to console", optionalArgument: true)]
    [ConfigEnv("ELOG_LOGCONSOLE")]
    public bool LogToConsole { get; set; }

    [ConfigJson(nameof(LogFileSizeThreshold))]
    [ConfigArg(null, nameof(LogFileSizeThreshold), "Threshold (in MBs) for log file size that will trigger log file rotation", optionalArgument: false)]
    [ConfigEnv("ELOG_LOGFILESIZETHRESHOLD")]
    public int LogFileSizeThreshold { get; set; } = 10;

    [ConfigJson(nameof(LogFileMaxAge))]
    [ConfigArg(null, nameof(LogFileMaxAge), "Max file age (minutes) of a log file before it is rotated", optionalArgument: false)]
    [ConfigEnv("ELOG_LOGMAXFILEAGE")]
    public int LogFileMaxAge { get; set; } = 60;

    [ConfigJson(nameof(LogLevel))]
    [ConfigArg(null, nameof(LogLevel), "Minimum log level used", optionalArgument: false)]
    [ConfigEnv("ELOG_LOGLEVEL")]
    public string LogLevel { get; set; } = "Information";

    public string JsonConfigFile { get; set; }
}
