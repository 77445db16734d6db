/*
 * Carries out the status cycle that the status state machine drives: FetchData, ProcessTimeFiles,
 * WriteStats, RotateFile, CleanupRotatedFiles and Wait, in that order. FetchData stores the latest
 * reply in _jsonData, which the later steps read. It also raises DataReceivedEvent when the inbox
 * reports a received message. WriteStats adds the reading to the status file, either appended or
 * inserted first, and records the entry count for RotateFile. Rotated files get a time suffix, and
 * the oldest ones beyond the configured number are deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using IxnoMex.ELog.Config;
using IxnoMex.ELog.DataModels;
using IxnoMex.ELog.EventHandling;
using IxnoMex.ELog.EventHandling.Events;
using IxnoMex.ELog.StatusOutputTypes;
using Serilog;

namespace IxnoMex.ELog.StateHandlers;

public class StatusStateHandler : StateHandlerBase, IStatusStateHandler
{
    private Response _jsonData;
    /// <summary>
    /// The entry count after the latest WriteStats; RotateFile uses it instead of reading the file
    /// again.
    /// </summary>
    private int _numEntries;

    private readonly string _statusFile;
    /// <summary>
    /// Taken once at construction, so every write uses the same output object.
    /// </summary>
    private readonly IStatusOutput _outputType;

    public StatusStateHandler(ConfigManager configManager, ILogger logger, EventManager eventManager) : base(configManager, logger, eventManager)
    {
        _statusFile = Path.Join(_configManager.StatusDirectory, _configManager.StatusFile);
        _outputType = _configManager.StatusOutputType;
    }

    public void FetchData()
    {
        // Blocks until a reply with a status part arrives, unless the program is stopping.
        _jsonData = GetHttpData();

        // Raised synchronously, so any registered handlers run on this thread before the status is
        // written.
        if (_jsonData.inbox.rxid.HasValue)
        {
            _eventManager.RaiseEvent(new DataReceivedEvent {Response = _jsonData});
        }
    }

    public void ProcessTimeFiles()
    {
        // Create JSON string from status, so the fetched timestamp can be placed in a .time file.
        string data = JsonSerializer.Serialize(new
        {
            ts = _jsonData.status.ts
        });

        // Each .time file is overwritten with the timestamp JSON and then renamed to
        // .time.received, so it is answered once. If the rename fails, the failure is logged and
        // the file is written again on the next cycle.
        string[] timeFiles = Directory.GetFiles(_configManager.StatusDirectory, "*.time");
        _logger.Debug($"Found {timeFiles.Length} .time file(s) in directory: {_configManager.StatusDirectory}");

        foreach (string file in timeFiles)
        {
            _logger.Information("Processing .time file: " + file + ", updating it with contents: " + data);
            File.WriteAllText(file, data);

            string target = file + ".received";
            try
            {
                File.Move(file, target);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to rename " + file + " to " + target);
            }
        }
    }

    public void Wait()
    {
        System.Threading.Thread.Sleep(_configManager.StatusInterval);
    }

    public void WriteStats()
    {
        if (_configManager.StatusAppend)
        {
            // In append mode the entry count is the line count before this write plus the line
            // this write adds.
            _numEntries = 1;
            if (File.Exists(_statusFile))
            {
                // For example, 9 existing lines give _numEntries 10.
                _numEntries = File.ReadLines(_statusFile).Count() + 1;
            }

            // Built outside the retry, so a repeated attempt appends the same text;
            // File.AppendText creates the file when it is missing.
            string line = _outputType.ToString(_jsonData.status);

            RepeatUntilSuccess(delegate
            {
                using (var sw = File.AppendText(_statusFile))
                {
                    sw.AutoFlush = false;
                    sw.WriteLine(line);
                    sw.Flush();
                }

                return true;
            }, "Exception while trying to save status file");
        }
        else // In-place
        {
            // In-place mode reads all entries back through the output type, puts the new one first
            // and writes the whole list, so the newest reading is at the top.
            List<StatusEntry> entries = new();

            if (File.Exists(_statusFile))
            {
                try
                {
                    entries = _outputType.ToModels(File.ReadAllText(_statusFile));
                }
                catch (Exception ex)
                {
                    // If the file cannot be read, it is replaced by one that holds only the new
                    // entry.
                    _logger.Warning("Failed to read and parse status file: {Exception}", ex.Message);
                }
            }

            entries.Insert(0, _jsonData.status);

            string dataStr = _outputType.ToString(entries);

            _numEntries = entries.Count;

            RepeatUntilSuccess(delegate
            {
                // The full text goes to a .tmp file first and is then moved over the status file
                // with overwrite, so the status file is replaced in one step rather than rewritten
                // in place.
                string temp = _statusFile + ".tmp";
                _logger.Debug("Created temp file for stats: " + temp);
                File.WriteAllText(temp, dataStr);
                _logger.Debug("Status file written");

                File.Move(temp, _statusFile, overwrite: true);
                _logger.Information("File moved from " + temp + " to " + _statusFile);
                return true;
            }, "Exception while trying to save status file");
        }
    }

    /// <summary>
    /// Moves the status file aside once _numEntries reaches StatusRotationEntries, and the next
    /// WriteStats starts a new file. For example, with a limit of 100, the write that makes the
    /// 100th entry triggers the move.
    /// </summary>
    public void RotateFile()
    {
        if (_configManager.StatusRotationEntries <= 0)
        {
            _logger.Debug("Rotation disabled");
            return;
        }
        if (!File.Exists(_statusFile))
        {
            _logger.Information("Rotation not required because no status file exists yet");
            return;
        }

        RepeatUntilSuccess(delegate
        {
            if (_numEntries < _configManager.StatusRotationEntries)
            {
                _logger.Debug($"Found {_numEntries}/{_configManager.StatusRotationEntries} entries in status file, no rotation required");
                return true;
            }

            _logger.Information($"Found {_numEntries}/{_configManager.StatusRotationEntries} entries in status file, rotating required");
            // The year-first suffix sorts as text in time order, which CleanupRotatedFiles relies
            // on.
            var target = _statusFile + ".old." + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            _logger.Debug("Moving file from " + _statusFile + " to " + target);
            File.Move(_statusFile, target);
            _logger.Information("File moved from " + _statusFile + " to " + target);
            return true;
        }, "Exception while trying to rotate status file");
    }

    /// <summary>
    /// Keeps the newest StatusRotations rotated files. Names are sorted as text, which puts the
    /// oldest first, and the surplus at the front is deleted; for example, 7 files with a limit of
    /// 5 lose the 2 oldest.
    /// </summary>
    public void CleanupRotatedFiles()
    {
        if (_configManager.StatusRotations <= 0)
        {
            _logger.Debug("Rotation cleanup disabled");
            return;
        }

        RepeatUntilSuccess(delegate
        {
            // Matches only rotations of the configured file name, such as status.csv.old.*.
            string[] rotatedFiles = Directory.GetFiles(_configManager.StatusDirectory, _configManager.StatusFile + ".old.*");
            if (rotatedFiles.Length <= _configManager.StatusRotations)
            {
                _logger.Debug($"Found {rotatedFiles.Length}/{_configManager.StatusRotations} old status files, no need to cleanup");
                return true;
            }

            _logger.Information($"Found {rotatedFiles.Length}/{_configManager.StatusRotations} old status files, deleting:");
            foreach (string file in rotatedFiles.OrderBy(f => f).Take(rotatedFiles.Length - _configManager.StatusRotations))
            {
                _logger.Information(" - " + file);
                File.Delete(file);
            }
            return true;
        }, "Exception while trying to cleanup rotated status files");
    }
}
