/*
 * Answers test requests dropped into the outbox directory. WaitForFile polls for the oldest .test
 * file and keeps it in _file. SendRequest then makes one request to the device and adds a
 * .received suffix to that file. Every .ping file is renamed to .received on each scan and before
 * each attempt, without contacting the device.
 */
using System;
using System.IO;
using System.Linq;
using IxnoMex.ELog.Config;
using IxnoMex.ELog.EventHandling;
using Serilog;

namespace IxnoMex.ELog.StateHandlers;

public class PingStateHandler : StateHandlerBase, IPingStateHandler
{
    private readonly DirectoryInfo _dir;
    private FileInfo _file;

    public PingStateHandler(ConfigManager configManager, ILogger logger, EventManager eventManager) : base(configManager, logger, eventManager)
    {
        // Fixed at construction, but the directory is listed afresh on every GetFiles call.
        _dir = new DirectoryInfo(_configManager.OutboxDirectory);
    }

    public void WaitForFile()
    {
        _logger.Information("Scanning directory for new test/ping file: " + _dir.FullName);
        RepeatUntilSuccess(delegate
        {
            // Ping files are handled on every poll, even while no .test file is present.
            HandlePingFiles();

            FileInfo fileInfo = (from f in _dir.GetFiles()
                where f.FullName.EndsWith(".test")
                select f).MinBy(f => f.LastWriteTime);

            if (fileInfo == null)
            {
                return false;
            }
            else
            {
                _file = fileInfo;
                _logger.Information("Found test file: " + _file.FullName);
                return true;
            }
        }, "Failed to scan directory", _configManager.ScanInterval);

        // _file stays null when Terminating ended the wait before any test file was found.
        _logger.Debug("New file detected: " + _file?.FullName);
    }

    /// <summary>
    /// The reply is not used. Success means only that the device answered with HTTP 200 and a body
    /// that deserialized.
    /// </summary>
    public void SendRequest()
    {
        if (_file == null)
        {
            return;
        }

        _logger.Information("Sending test request to endpoint");
        RepeatUntilSuccess(delegate
        {
            HandlePingFiles();
            SendHttpRequest(_configManager.Endpoint, string.Empty);
            _logger.Information("Test message sent successfully");
            return true;
        }, "Failed to fetch endpoint", 5000);

        // After the rename the name no longer ends in .test, so the next WaitForFile does not pick
        // it again.
        string newFile = _file.FullName + ".received";
        RepeatUntilSuccess(delegate
        {
            HandlePingFiles();
            _logger.Information("Renaming " + _file.FullName + " to " + newFile);
            File.Move(_file.FullName, newFile);
            return true;
        }, "Failed to move file: " + _file.FullName);
    }

    /// <summary>
    /// A failed move is logged and the remaining ping files are still handled.
    /// </summary>
    private void HandlePingFiles()
    {
        foreach (var file in _dir.GetFiles().Where(f => f.FullName.EndsWith(".ping")))
        {
            _logger.Debug("Found ping file: " + file.FullName);

            try
            {
                string newFile = file.FullName + ".received";
                _logger.Information("Renaming " + file.FullName + " to " + newFile);
                File.Move(file.FullName, newFile);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to move file: " + file.FullName);
            }
        }
    }
}
