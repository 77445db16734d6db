/*
 * Sends message files from the outbox directory to the device in chunks, and tracks each file's
 * progress by renaming it. A state file holds the name of the file being sent. After a restart,
 * Sync asks the device how many chunks it already has and sets Resume, Filename and
 * CurrentChunkPart to continue from there. The outbox state machine calls Sync once, then for each
 * file WaitForNewFile, TransferFile, ChangeStatusToSent, WaitForSentAck, WaitForTransferCompletion
 * and ChangeStatusToReceived. Filename and _currentTxid carry the file between these calls.
 */
using System;
using System.IO;
using System.Linq;
using IxnoMex.ELog.Config;
using IxnoMex.ELog.EventHandling;
using Serilog;

namespace IxnoMex.ELog.StateHandlers;

public class OutboxStateHandler : StateHandlerBase, IOutboxStateHandler
{
    public bool Resume { get; private set; }
    public int CurrentChunkPart { get; private set; }

    public string Filename { get; private set; }

    /// <summary>
    /// Set by TransferFile from the file name, and compared by WaitForTransferCompletion with the
    /// txid the device reports.
    /// </summary>
    private int _currentTxid;

    public OutboxStateHandler(ConfigManager configManager, ILogger logger, EventManager eventManager) : base(configManager, logger, eventManager)
    {
    }
    /// <summary>
    /// Renames from .sentack, the file WaitForSentAck waited to appear, or from .sent when
    /// SkipSentAck is set. For example, a.msg.sentack becomes a.msg.received.
    /// </summary>
    public void ChangeStatusToReceived()
    {
        RenameFile(_configManager.SkipSentAck ? "sent" : "sentack", "received");
    }

    /// <summary>
    /// An empty fromExt means the bare file, so a.msg becomes a.msg.sent.
    /// </summary>
    public void ChangeStatusToSent()
    {
        RenameFile("", "sent");
    }

    /// <summary>
    /// Decides at start-up whether a transfer was interrupted. Every branch returns true, so the
    /// retry every 2000 ms happens only when reading the file or querying the device throws. If the
    /// device reports transmitted below count, the transfer resumes at the next chunk; for example,
    /// count 10 with 4 transmitted resumes at chunk 5.
    /// </summary>
    public void Sync()
    {
        RepeatUntilSuccess(delegate
        {
            if (!File.Exists(_configManager.StateFile))
            {
                _logger.Information("No state file found, not resuming any ongoing transfers");
                DeleteStateFile();
                return true;
            }
            string[] lines = File.ReadAllLines(_configManager.StateFile);
            if (lines.Length == 0)
            {
                _logger.Warning("State file found, but it was empty, so not resuming any ongoing transfers");
                DeleteStateFile();
                return true;
            }
            // The first line holds a bare file name, which is resolved inside the outbox
            // directory.
            string resumeFile = Path.Join(_configManager.OutboxDirectory, lines[0]);
            _logger.Debug($"Found first line in state file. Line: <{lines[0]}>. Resume file: <{resumeFile}>");
            if (!File.Exists(resumeFile))
            {
                _logger.Warning("Resume file does not exist: " + resumeFile + ", so not resuming any ongoing transfers");
                DeleteStateFile();
                return true;
            }
            // An empty parameter string asks the device for its current state without sending any
            // data.
            var outboxEntry = SendHttpRequest(_configManager.Endpoint, "").outbox;
            if (outboxEntry.transmitted < outboxEntry.count)
            {
                _logger.Information($"Data transfer not completed. Resuming transfer of Txid={outboxEntry.txid}. Count={outboxEntry.count}, Transmitted={outboxEntry.transmitted}");
                Resume = true;
                Filename = resumeFile;
                CurrentChunkPart = outboxEntry.transmitted + 1;
            }
            else
            {
                _logger.Information("Data transfer completed for file in state file, not resuming anything");
            }
            return true;
        }, "Failed to fetch current state from remote", 2000);
    }

    /// <summary>
    /// Records the file name in the state file, then blocks until every chunk from chunkPart to the
    /// last has been sent. Afterwards it resets CurrentChunkPart and deletes the state file, so a
    /// later restart does not resume this file.
    /// </summary>
    public void TransferFile(string file, int chunkPart)
    {

            RepeatUntilSuccess(delegate
            {
                string fileName = Path.GetFileName(file);
                _logger.Information("Writing current file (" + fileName + ") to state file: " + _configManager.StateFile);
                // Written before any chunk is sent, so an interruption during the transfer leaves
                // the name for Sync to find.
                File.WriteAllText(_configManager.StateFile, fileName + Environment.NewLine);
                return true;
            }, "Failed to write to state file");
            byte[] bytes = File.ReadAllBytes(file);
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(file);
            // The txid is the last four characters of the name without its extension; for example,
            // msg0042.msg gives 42. This parse is outside any retry, so a name that yields no
            // number throws out of this method.
            _currentTxid = int.Parse(fileNameWithoutExtension.Substring(fileNameWithoutExtension.Length - 4));
            SendHttpData(_currentTxid, new Memory<byte>(bytes), chunkPart);
            CurrentChunkPart = 0;
            DeleteStateFile();

    }

    /// <summary>
    /// Polls every ScanInterval ms until a name ending exactly in .msg exists, and picks the one
    /// with the oldest last-write time. Files already renamed to .msg.sent or .msg.received do not
    /// match.
    /// </summary>
    public void WaitForNewFile()
    {
        DirectoryInfo outbox = new(_configManager.OutboxDirectory);
        _logger.Debug("Scanning directory for new file: " + outbox.FullName);
        RepeatUntilSuccess(delegate
        {
            FileInfo fileInfo = (from f in outbox.GetFiles()
                                 where f.FullName.EndsWith(".msg")
                                 select f).MinBy((FileInfo f) => f.LastWriteTime);
            if (fileInfo == null)
            {
                return false;
            }
            Filename = fileInfo.FullName;
            _logger.Information($"Found oldest file in directory. Filename: {fileInfo.Name}, Last write: {fileInfo.LastWriteTime}");
            return true;
        }, "Failed to scan directory", _configManager.ScanInterval);
        _logger.Debug("New file detected: " + Filename);
    }

    public void WaitForSentAck()
    {
        string sentAckFile = Filename + ".sentack";
        if (_configManager.SkipSentAck)
        {
            _logger.Debug("State disabled, continuing without waiting for " + sentAckFile);
            return;
        }
        _logger.Debug("Waiting for sentack file: " + sentAckFile);
        while (!File.Exists(sentAckFile))
        {
            System.Threading.Thread.Sleep(5000);
        }
        _logger.Information("Found sentack file: " + sentAckFile);
    }

    /// <summary>
    /// Polls every 2000 ms until the device reports the txid of the last TransferFile with
    /// transmitted equal to count.
    /// </summary>
    public void WaitForTransferCompletion()
    {

            RepeatUntilSuccess(delegate
            {
            var response = SendHttpRequest(_configManager.Endpoint, "");
            return response.outbox.txid == _currentTxid && response.outbox.count == response.outbox.transmitted;
            }, "Failed to fetch current txid info", 2000);

    }

    /// <summary>
    /// Builds both names from the outbox directory and the file name part of Filename. The move is
    /// retried every 5000 ms until it succeeds, so a source file that does not exist yet blocks
    /// here until it appears.
    /// </summary>
    private void RenameFile(string fromExt, string toExt)
    {
        string path = Path.Join(_configManager.OutboxDirectory, Path.GetFileName(Filename));
        string from = path;
        if (!string.IsNullOrEmpty(fromExt))
        {
            from = from + "." + fromExt;
        }
        string to = path + "." + toExt;
        RepeatUntilSuccess(delegate
        {
            File.Move(from, to);
            return true;
        }, "Failed to rename file from '" + from + "' to '" + to + "'", 5000);
    }

    /// <summary>
    /// File.Delete does not throw for a missing file, so this succeeds whether or not a state file
    /// exists.
    /// </summary>
    private void DeleteStateFile()
    {
        RepeatUntilSuccess(delegate
        {
            _logger.Information("Deleting state file: " + _configManager.StateFile);
            File.Delete(_configManager.StateFile);
            return true;
        }, "Failed to delete file");
    }
}
