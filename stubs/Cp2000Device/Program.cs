// A stand-in for the CP-2000 device, not the device: start it with "<port> <folder>".
using IxnoMex.ELog.Stubs;

if (args.Length != 2 || !int.TryParse(args[0], out var port))
{
    Console.WriteLine("Usage: Cp2000Device <port> <folder>");
    return 1;
}

using var device = new Cp2000DeviceServer(port, args[1]);
device.Start();
Console.WriteLine($"CP-2000 stand-in listening on http://127.0.0.1:{device.Port}/m2m.html, files under {Path.GetFullPath(args[1])}");

var stop = new ManualResetEvent(false);
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Set();
};
stop.WaitOne();
return 0;
