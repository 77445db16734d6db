/*
 * Moves outbox message files through a transfer lifecycle for a state machine that calls these
 * methods in order. WaitForNewFile picks the oldest .msg file into Filename. TransferFile records
 * that file's name in a state file, sends its bytes starting from a chunk number, then clears the
 * state file, and the rename steps add status extensions to the file. Sync runs first and reads
 * the state file plus the remote outbox status to decide whether an interrupted transfer should
 * resume, setting Resume, Filename and CurrentChunkPart. _currentTxid links TransferFile to
 * WaitForTransferCompletion.
 */
using System.Net.Http;
using System.Text.Json;
using IxnoMex.ELog.Config;
using Serilog;

namespace IxnoMex.ELog.StateHandlers;


/// <summary>
/// Handlers used by the TransferStateMachine
/// </summary>
public class TransferStateHandler : StateHandlerBase, ITransferStateHandler
{ 
    /// <summary>
    /// Set by TransferFile from the file name; WaitForTransferCompletion compares it with the
    /// remote txid.
    /// </summary>
    private int _currentTxid;
    public bool Resume { get; protected set; }
    public int CurrentChunkPart { get; protected set; }
    public string Filename { get; protected set; }
    
    public TransferStateHandler(ConfigManager configManager, ILogger logger, EventHandling.EventManager eventManager) : base(configManager, logger, eventManager)
    { }

    public virtual void ChangeStatusToReceived()
    {
        // With SkipSentAck no .sentack file is awaited, so the file still carries the .sent
        // extension added by ChangeStatusToSent; for example a.msg.sent or a.msg.sentack becomes
        // a.msg.received.
        var targetStatus = _configManager.SkipSentAck ? "sent" : "sentack";
        RenameFile(targetStatus, "received");
    }

    public virtual void ChangeStatusToSent()
    {
        // An empty fromExt renames the bare file, for example a.msg to a.msg.sent, which also
        // takes it out of the .msg scan in WaitForNewFile.
        RenameFile("", "sent");
    }
    
    public virtual void Sync()
    {
        RepeatUntilSuccess(() =>
        {
            if (!File.Exists(_configManager.StateFile))
            {
                _logger.Information("No state file found, not resuming any ongoing transfers");
                DeleteStateFile();
                return true;
            }

            var resumeState = File.ReadAllLines(_configManager.StateFile);
            if (resumeState.Length == 0)
            {
                _logger.Warning("State file found, but it was empty, so not resuming any ongoing transfers");
                DeleteStateFile();
                return true;
            }
            
            // The first line holds the bare file name written by TransferFile, so it is joined
            // back onto the outbox directory.
            var resumeButNotTransmittedFile = Path.Join(_configManager.OutboxDirectory, resumeState[0]);
            _logger.Debug($"Found first line in state file. Line: <{resumeState[0]}>. Resume file: <{resumeButNotTransmittedFile}>");

            if (!File.Exists(resumeButNotTransmittedFile))
            {
                _logger.Warning("Resume file does not exist: " + resumeButNotTransmittedFile + ", so not resuming any ongoing transfers");
                DeleteStateFile();
                return true;
            }
            
            var status = SendHttpRequest(_configManager.Endpoint, "");
            var outbox = status.outbox;
            
            // The remote counts decide whether to resume: count 10 with transmitted 4 resumes at
            // chunk 5, while transmitted equal to count means nothing is left to send.
            if (outbox.transmitted < outbox.count)
            {
                _logger.Information($"Data transfer not completed. Resuming transfer of Txid={outbox.txid}. Count={outbox.count}, Transmitted={outbox.transmitted}");
                Resume = true;
                Filename = resumeButNotTransmittedFile;
                CurrentChunkPart = outbox.transmitted + 1;
            }
            else
            {
                _logger.Information($"Data transfer completed for file in state file, not resuming anything");
            }
            
            return true;
        }, "Failed to fetch current state from remote", 2000);
    }

    public virtual void TransferFile(string file,int chunkPart)
    {
        /*
         * We need to store Filename in stateFile just to check whether current transfer failed or not
         * Consider this:
         *   1. Client transfers 50%, then disconnects
         *   2. Client reconnects and finishes the transaction
         *   3. Remote side receives checksum error, because statefile was not clear.
         */
        RepeatUntilSuccess(() =>
        {
            var filename = Path.GetFileName(file);
            _logger.Information($"Writing current file ({filename}) to state file: {_configManager.StateFile}");
            File.WriteAllText(_configManager.StateFile, $"{filename}{Environment.NewLine}");
            return true;
        }, "Failed to write to state file", 1000);

        var bytes = File.ReadAllBytes(file);
        var txid = Path.GetFileNameWithoutExtension(file);
        // The last four characters of the name without its extension are parsed as the txid, so
        // msg0042.msg gives 42; a name shorter than four characters, or one whose last four are
        // not digits, throws here.
        _currentTxid = int.Parse(txid.Substring(txid.Length - 4, 4));
        
        SendHttpData(_currentTxid, bytes, chunkPart);
        
        // Reset so the next file starts from the beginning; the state file is removed only after
        // SendHttpData returns, so an interrupted send leaves it in place for Sync.
        CurrentChunkPart = 0;
        DeleteStateFile();
    }


    public virtual void WaitForNewFile()
    {
        var dir = new DirectoryInfo(_configManager.OutboxDirectory);

        _logger.Debug("Scanning directory for new file: " + dir.FullName);
        RepeatUntilSuccess(() =>
        {
            // Only names ending in .msg qualify, and the one with the oldest LastWriteTime is
            // taken; renamed files carrying status extensions no longer match.
            var file = dir.GetFiles()
                .Where(f => f.FullName.EndsWith(".msg"))
                .OrderBy(f => f.LastWriteTime)
                .FirstOrDefault();

            if (file == null)
            {
                // Returning false means no file was found yet.
                return false;
            }

            Filename = file.FullName;
            _logger.Information($"Found oldest file in directory. Filename: {file.Name}, Last write: {file.LastWriteTime}");
            return true;
        }, "Failed to scan directory", _configManager.ScanInterval);
        
        _logger.Debug("New file detected: " + Filename);
    }

    public virtual void WaitForSentAck()
    {
        var waitForFile = Filename  + ".sentack";

        if (_configManager.SkipSentAck)
        {
            _logger.Debug($"State disabled, continuing without waiting for {waitForFile}");
            return;
        }
        
        _logger.Debug($"Waiting for sentack file: {waitForFile}");
        // Polls every five seconds with no time limit; an interrupt from Stop ends the sleep with
        // ThreadInterruptedException.
        while (!File.Exists(waitForFile))
        {
            Thread.Sleep(5000);
        }
        _logger.Information($"Found sentack file: {waitForFile}");
    }

    public virtual void WaitForTransferCompletion()
    {
        RepeatUntilSuccess(() =>
        {
            var status = SendHttpRequest(_configManager.Endpoint, "");
            var outbox = status.outbox;
            // Done only when the remote reports this file's txid with every chunk transmitted.
            return outbox.txid == _currentTxid && outbox.count == outbox.transmitted;
        }, "Failed to fetch current txid info", 2000);
    }

    protected void RenameFile(string fromExt,string toExt)
    {
        // Only the file name part of Filename is kept and rejoined to the outbox directory.
        var file = Path.Join(_configManager.OutboxDirectory, Path.GetFileName(Filename));
        var from = file;
        if (!String.IsNullOrEmpty(fromExt))
        {
            from += $".{fromExt}";
        }
        var to = $"{file}.{toExt}";
        RepeatUntilSuccess(() =>
        {
            File.Move(from, to);
            return true;
        }, $"Failed to rename file from '{from}' to '{to}'", 5000);
    }
    
    protected void DeleteStateFile()
    {
        RepeatUntilSuccess(() =>
        {
            _logger.Information($"Deleting state file: {_configManager.StateFile}");
            File.Delete(_configManager.StateFile);
            return true;
        }, "Failed to delete file", 1000);
    }
}
