using IxnoMex.ELog.Config;
using IxnoMex.ELog.DataModels;
using IxnoMex.ELog.EventHandling;
using IxnoMex.ELog.EventHandling.Events;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace IxnoMex.ELog.StateHandlers
{
    /// <summary>
    /// Downloads inbox messages as they are announced by DataReceivedEvent and joins multi-part
    /// messages into single .ack files.
    /// </summary>
    public class InboxStateHandler : StateHandlerBase, IInboxStateHandler
    {
        private Response? _jsonData = null;
        private readonly AutoResetEvent _pingEvent = new AutoResetEvent(false);
        private readonly object _lock = new object();

        public InboxStateHandler(ConfigManager configManager, ILogger logger, EventManager eventManager) : base(configManager, logger, eventManager)
        {
            _eventManager.RegisterEventHandler((DataReceivedEvent e) =>
            {
                lock (_lock)
                {
                    // A response being processed is never overwritten. A new event only wakes the
                    // thread, and its data is kept only if nothing is pending.
                    if (_jsonData == null)
                    {
                        _jsonData = e.Response;
                    }
                }
                // The event is set even when the response was dropped, so a ping during processing
                // still causes one more wake-up.
                _pingEvent.Set();
            });
        }

        /// <summary>
        /// State if there's more inbox messages to download
        /// 
        /// If there's more to download, do not wait. Else do wait.
        /// </summary>
        public void WaitOrContinue()
        {
            // A non-null rxid means the last response still holds a message, so the loop goes on
            // without waiting.
            if (_jsonData?.inbox.rxid != null)
            {
                _logger.Debug("More messages available, downloading next one");
            }
            else
            {
                lock (_lock)
                {
                    // The response is cleared before waiting, so the next event's response is
                    // stored. An AutoResetEvent that is already set lets WaitOne return at once.
                    _jsonData = null;
                }
                _logger.Information("Waiting for data");
                _pingEvent.WaitOne();
                _logger.Debug("Ping received! Processing data");
            }
        }

        /// <summary>
        /// Retry webrequest 
        /// </summary>
        public void FetchData()
        {
            RepeatUntilSuccess(() =>
            {
                if (_jsonData == null || _jsonData.inbox.rxid == null)
                {
                    // No more messages to fetch
                    return true;
                }

                // The response to "?read" replaces the current one, and its rxid decides whether
                // WaitOrContinue waits. A null result is retried after 1000 ms.
                _jsonData = SendHttpRequest(_configManager.Endpoint, "?read");

                return _jsonData != null;

            }, "Exception while trying to fetch data", waitForMs: 1000);
        }

        /// <summary>
        /// Retry write HTTP response to file. 
        /// If the inbox field - "count" is 1, we send it as a single stand-alone ACK file
        /// Else we send it as a file set.
        /// If a file set is being read and all files are present, merge them into a temp file and rename it to ACK file.
        /// </summary>
        /// <exception cref="Exception">Exception occurred</exception>
        /// <exception cref="ThreadInterruptedException">Thread was interrupted</exception>
        public void WriteInbox()
        {
            RepeatUntilSuccess(() =>
            {
                if (_jsonData?.inbox.rxid != null)
                {
                    string path;

                    // A single-part message becomes an .ack file directly. Multi-part messages are
                    // written as "_{rxid}-{number}-{count}.part", the name that the parser below
                    // depends on.
                    if (_jsonData.inbox.count == null || _jsonData.inbox.count == 1)
                    {
                        var timestamp = DateTime.Now.ToString(_configManager.MessageFormat ?? "yyyyMMddHHmmss");
                        path = Path.Join(_configManager.InboxDirectory, $"CLS{timestamp}_{_jsonData.inbox.rxid}.ack");
                    }
                    else
                    {
                        path = Path.Join(_configManager.InboxDirectory, $"_{_jsonData.inbox.rxid}-{_jsonData.inbox.number}-{_jsonData.inbox.count}.part");
                    }

                    _logger.Information($"Writing inbox file: {path}");
                    var data = Convert.FromBase64String(_jsonData.inbox.text ?? string.Empty);
                    File.WriteAllBytes(path, data);
                }

                var files = Directory.GetFiles(_configManager.InboxDirectory, "*.part")
                    .OrderBy(file => Regex.Replace(file, @"\d+", match => match.Value.PadLeft(10, '0')))
                    .ToList();

                _logger.Debug($"Found {files.Count} .part file(s) in directory: {_configManager.InboxDirectory}");

                int? currentRxid = null;
                int? rxid = 0;
                int? count = 0;
                List<string?> searchGroup = new();
                foreach (var file in files)
                {
                    _logger.Debug($"Part: {file}");
                    var split = Path.GetFileNameWithoutExtension(file).Split("-");
                    if (split.Length == 3)
                    {
                        var rxidRaw = split[0];
                        // The first character, the underscore, is dropped. A number above 65535 or
                        // a non-numeric name makes ushort.Parse throw, and the whole write is
                        // retried.
                        rxid = ushort.Parse(rxidRaw.Substring(1, rxidRaw.Length - 1));
                        var number = (int?)ushort.Parse(split[1]);
                        count = ushort.Parse(split[2]);

                        // The group restarts when the rxid changes, which relies on the sort
                        // placing all parts of one rxid next to each other.
                        if (rxid != currentRxid)
                        {
                            searchGroup.Clear();
                        }

                        searchGroup.Add(file);

                        currentRxid = rxid;
                        _logger.Debug($"Parsed: rxid: {rxid}, count: {count}, number: {number}, file count: {searchGroup.Count}");

                        // Completeness is judged only by how many files share the rxid against the
                        // count in the last name, not by checking each part number.
                        if (searchGroup.Count == count)
                        {
                            _logger.Information($"All parts of rxid: {currentRxid} found!");
                            break;
                        }
                    }
                }

                // Returns with nothing merged when there are no parts or the last group is
                // incomplete. Only one complete group is merged on each call.
                if (count == 0 || count != searchGroup.Count)
                {
                    return true;
                }

                var timestamppp = DateTime.Now.ToString(_configManager.MessageFormat ?? "yyyyMMddHHmmss");
                var tmpfile = Path.Join(_configManager.InboxDirectory, $"CLS{timestamppp}_{rxid}.tmp");
                // Parts are written in sorted order, so part 1 comes first. FileMode.Create replaces
                // a .tmp file left over from a failed merge in the same second, and the using
                // closes the file when a write fails.
                using var temp = new FileStream(tmpfile, FileMode.Create);
                foreach (var file in searchGroup)
                {
                    try
                    {
                        var contents = File.ReadAllBytes(file);
                        _logger.Debug($"Writing contents of {file}({contents.Length}) to {tmpfile}");
                        temp.Write(contents, 0, contents.Length);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"Failed to write to {tmpfile}");
                        throw;
                    }
                }
                temp.Flush();
                temp.Close();

                try
                {
                    var filename = Path.GetFileNameWithoutExtension(tmpfile);
                    filename = Path.Join(_configManager.InboxDirectory, $"{filename}.ack");
                    _logger.Debug($"Renaming {tmpfile} to {filename}");
                    // The merged file gets its .ack name only after all parts are written, so a
                    // reader never sees a half-built .ack.
                    File.Move(tmpfile, filename);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"Failed to rename {tmpfile}");
                    throw;
                }

                // Parts are deleted only once the merged file has its .ack name; a failed write or
                // rename throws above, and the whole merge is retried from the parts.
                foreach (var file in searchGroup)
                {
                    try
                    {
                        _logger.Information($"Deleting {file}");
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"Failed to delete {file}");
                    }
                }

                return true;

            }, "Exception while trying to write to inbox", waitForMs: 1000);
        }
    }
}
