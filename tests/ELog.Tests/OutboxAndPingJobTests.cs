using System.Net.Http;
using IxnoMex.ELog.EventHandling;
using IxnoMex.ELog.StateHandlers;
using IxnoMex.ELog.StateMachines;
using Serilog;
using Xunit;

namespace IxnoMex.ELog.Tests;

public class OutboxAndPingJobTests : IDisposable
{
    private readonly TestDevice _device = new();

    public void Dispose() => _device.Dispose();

    private OutboxStateMachine StartOutbox()
    {
        // -k sets SkipSentAck, and -c 4 makes 4-byte chunks: a 10-byte file goes as 3 chunks (4,
        // 4, 2).
        var machine = new OutboxStateMachine(new OutboxStateHandler(_device.Config("-k", "-c", "4"), Log.Logger, new EventManager()), Log.Logger);
        machine.Start();
        return machine;
    }

    private string Delivered(string txid) => Path.Join(_device.DeviceDir, "delivered", txid + ".msg");

    [Fact]
    public void MessageFileIsUploadedInChunksAndMarkedReceived()
    {
        // Called first only to set the globals and create the folders before the message file is
        // written.
        _device.Config();
        var data = "0123456789"u8.ToArray();
        File.WriteAllBytes(Path.Join(_device.Outbox, "note0007.msg"), data);

        var machine = StartOutbox();
        TestDevice.WaitFor(() => File.Exists(Path.Join(_device.Outbox, "note0007.msg.received")));
        TestDevice.Stop(machine);

        // The test expects the name note0007.msg to give txid 7.
        Assert.Equal(data, File.ReadAllBytes(Delivered("7")));
        Assert.False(File.Exists(Path.Join(_device.Outbox, "note0007.msg")));
        // Once the upload is complete, neither the original file nor the state file remains.
        Assert.False(File.Exists(_device.StateFile));
    }

    [Fact]
    public void ResumeSendsOnlyTheRestThenTheNextFileWhole()
    {
        _device.Config();
        // The device already holds chunk 1 of txid 1 (marked so a resent chunk would show).
        new HttpClient().GetStringAsync($"http://127.0.0.1:{_device.Device.Port}/m2m.html?txid=1&count=3&number=1&txtext=WFhYWA%3d%3d").Wait();
        File.WriteAllBytes(Path.Join(_device.Outbox, "a0001.msg"), "aaaabbbbcc"u8.ToArray());
        // Naming a0001.msg in the state file marks it as the upload in progress, which makes it
        // resume.
        File.WriteAllText(_device.StateFile, "a0001.msg" + Environment.NewLine);
        File.WriteAllBytes(Path.Join(_device.Outbox, "b0002.msg"), "dddd"u8.ToArray());
        // This makes b0002.msg newer than a0001.msg.
        File.SetLastWriteTime(Path.Join(_device.Outbox, "b0002.msg"), DateTime.Now.AddMinutes(1));

        var machine = StartOutbox();
        TestDevice.WaitFor(() => File.Exists(Path.Join(_device.Outbox, "b0002.msg.received")));
        TestDevice.Stop(machine);

        // The content starts with XXXX rather than aaaa, which shows chunk 1 was not sent again.
        Assert.Equal("XXXXbbbbcc", File.ReadAllText(Delivered("1")));
        Assert.Equal("dddd", File.ReadAllText(Delivered("2")));
        Assert.True(File.Exists(Path.Join(_device.Outbox, "a0001.msg.received")));
    }

    [Fact]
    public void TestAndPingFilesAreAnswered()
    {
        var config = _device.Config();
        // Both files are empty; only their extensions matter for the answer.
        File.WriteAllText(Path.Join(_device.Outbox, "one.test"), "");
        File.WriteAllText(Path.Join(_device.Outbox, "two.ping"), "");

        var machine = new PingStateMachine(new PingStateHandler(config, Log.Logger, new EventManager()), Log.Logger);
        machine.Start();
        TestDevice.WaitFor(() => File.Exists(Path.Join(_device.Outbox, "one.test.received")) && File.Exists(Path.Join(_device.Outbox, "two.ping.received")));
        TestDevice.Stop(machine);
    }
}
