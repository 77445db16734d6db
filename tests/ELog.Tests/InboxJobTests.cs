using IxnoMex.ELog.EventHandling;
using IxnoMex.ELog.StateHandlers;
using IxnoMex.ELog.StateMachines;
using Serilog;
using Xunit;

namespace IxnoMex.ELog.Tests;

public class InboxJobTests : IDisposable
{
    private readonly TestDevice _device = new();

    public void Dispose() => _device.Dispose();

    /// <summary>
    /// Polls the device the way the status job does, with the inbox machine listening, until the
    /// inbox holds the expected .ack files.
    /// </summary>
    private string[] Receive(int expected, params string[] args)
    {
        var config = _device.Config(args);
        var events = new EventManager();
        // Both handlers share this one EventManager, the only link in this test between the status
        // poll and the inbox machine.
        var inbox = new InboxStateMachine(new InboxStateHandler(config, Log.Logger, events), Log.Logger);
        var status = new StatusStateHandler(config, Log.Logger, events);
        inbox.Start();
        // Each round polls once, then counts only .ack files, so a leftover .tmp file does not end
        // the wait.
        TestDevice.WaitFor(() =>
        {
            status.FetchData();
            return Directory.GetFiles(_device.Inbox, "*.ack").Length == expected;
        });
        TestDevice.Stop(inbox);
        // The whole inbox folder is listed, so any stray part or .tmp file would show in the
        // result.
        return Directory.GetFiles(_device.Inbox).Select(Path.GetFileName).Order().ToArray();
    }

    [Fact]
    public void OnePartAndMultiPartMessagesArriveAsAckFiles()
    {
        var incoming = Path.Join(_device.DeviceDir, "incoming");
        var longMessage = Enumerable.Range(0, 250).Select(i => (byte)i).ToArray();
        File.WriteAllText(Path.Join(incoming, "a.txt"), "short message");
        File.WriteAllBytes(Path.Join(incoming, "b.bin"), longMessage);

        var files = Receive(2);

        Assert.Equal(2, files.Length);
        // a.txt is queued first (rxid 1), so _1 holds the short message and _2 the 250 bytes.
        Assert.Matches(@"^CLS\d{14}_1\.ack$", files[0]);
        Assert.Matches(@"^CLS\d{14}_2\.ack$", files[1]);
        Assert.Equal("short message", File.ReadAllText(Path.Join(_device.Inbox, files[0])));
        Assert.Equal(longMessage, File.ReadAllBytes(Path.Join(_device.Inbox, files[1])));
    }

    [Fact]
    public void AMergedMessageThatCannotBeRenamedYetKeepsItsPartsAndArrivesLater()
    {
        var message = Enumerable.Range(0, 250).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(Path.Join(_device.DeviceDir, "incoming", "b.bin"), message);
        // A folder in the way of the .ack name makes the rename fail until it is gone.
        var blocker = Directory.CreateDirectory(Path.Join(_device.Inbox, "CLSfixed_1.ack")).FullName;
        // The task waits until the merged message exists under its .tmp name, then frees the .ack
        // name 500 ms later, so the rename must be retried.
        Task.Run(() =>
        {
            TestDevice.WaitFor(() => File.Exists(Path.Join(_device.Inbox, "CLSfixed_1.tmp")));
            Thread.Sleep(500);
            Directory.Delete(blocker);
        });

        // A quoted literal in the format is copied as is, so the file name is known in advance.
        var files = Receive(1, "-m", "'fixed'");

        Assert.Equal(new[] { "CLSfixed_1.ack" }, files);
        Assert.Equal(message, File.ReadAllBytes(Path.Join(_device.Inbox, files[0])));
    }

    [Fact]
    public void MessageFormatNamesInboxFiles()
    {
        var incoming = Path.Join(_device.DeviceDir, "incoming");
        File.WriteAllText(Path.Join(incoming, "a.txt"), "short");
        File.WriteAllBytes(Path.Join(incoming, "b.bin"), new byte[150]);

        // Both files get the same date, so only the _1 and _2 suffixes keep their names apart. The
        // 150 bytes arrive as 2 parts.
        var files = Receive(2, "-m", "yyyy-MM-dd");

        var day = DateTime.Now.ToString("yyyy-MM-dd");
        Assert.Equal(new[] { $"CLS{day}_1.ack", $"CLS{day}_2.ack" }, files);
    }
}
