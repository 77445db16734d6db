// A stand-in for the CP-2000 device, not the device. It answers GET /m2m.html the way the program
// reads it (status, outbox, inbox), keeps uploaded chunks and writes each completed upload to
// <folder>/delivered/<txid>.msg, and turns each file put in <folder>/incoming/ into a queued
// incoming message of parts of at most 100 bytes. The status comes from <folder>/status.json.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace IxnoMex.ELog.Stubs;

public class Cp2000DeviceServer : IDisposable
{
    private const int PartSize = 100;

    private readonly string _folder;
    private readonly HttpListener _listener = new();
    private readonly Queue<JsonObject> _inbox = new();
    private readonly Dictionary<int, byte[]> _chunks = new();
    private string _txid;
    private int _count;
    private int _nextRxid = 1;

    public int Port { get; }

    /// <summary>
    /// Port 0 takes a free port.
    /// </summary>
    public Cp2000DeviceServer(int port, string folder)
    {
        _folder = folder;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        Port = port;
        Directory.CreateDirectory(Path.Join(folder, "incoming"));
        Directory.CreateDirectory(Path.Join(folder, "delivered"));
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        new Thread(Listen) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        _listener.Close();
    }

    private void Listen()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.GetContext();
            }
            catch (Exception)
            {
                // Closed by Dispose.
                return;
            }

            try
            {
                var status = HttpStatusCode.NotFound;
                var body = "";
                if (context.Request.Url?.AbsolutePath == "/m2m.html")
                {
                    // One thread answers every request in turn, so the state needs no lock.
                    body = Answer(context.Request.Url.Query);
                    status = HttpStatusCode.OK;
                }

                Reply(context, status, body);
            }
            catch (HttpListenerException)
            {
                // The client went away.
            }
            catch (Exception ex)
            {
                Console.WriteLine("Request failed: " + ex.Message);
                Reply(context, HttpStatusCode.InternalServerError, ex.Message);
            }
        }
    }

    private static void Reply(HttpListenerContext context, HttpStatusCode status, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = (int)status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private string Answer(string query)
    {
        var parameters = HttpUtility.ParseQueryString(query);
        if (query.TrimStart('?').Split('&').Contains("read") && _inbox.Count > 0)
        {
            _inbox.Dequeue();
        }

        QueueIncomingFiles();

        if (parameters["txid"] != null)
        {
            KeepChunk(parameters["txid"], int.Parse(parameters["count"]), int.Parse(parameters["number"]), Convert.FromBase64String(parameters["txtext"] ?? ""));
        }

        var empty = new JsonObject { ["rxid"] = null, ["count"] = null, ["number"] = null, ["text"] = null };
        return new JsonObject
        {
            ["status"] = ReadStatus(),
            ["outbox"] = new JsonObject { ["txid"] = _txid == null ? null : int.Parse(_txid), ["count"] = _count, ["transmitted"] = _chunks.Count },
            ["inbox"] = (_inbox.Count > 0 ? _inbox.Peek() : empty).DeepClone()
        }.ToJsonString();
    }

    private JsonObject ReadStatus()
    {
        var file = Path.Join(_folder, "status.json");
        var status = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : new JsonObject { ["gps"] = new JsonObject { ["lat"] = null, ["lon"] = null }, ["sig"] = 0, ["speed"] = null, ["course"] = null };
        status["ts"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        return status;
    }

    private void KeepChunk(string txid, int count, int number, byte[] data)
    {
        if (txid != _txid)
        {
            _txid = txid;
            _chunks.Clear();
        }

        _count = count;
        _chunks[number] = data;
        Console.WriteLine($"Chunk {number}/{count} of txid {txid}: {data.Length} bytes");

        if (Enumerable.Range(1, count).All(_chunks.ContainsKey))
        {
            var target = Path.Join(_folder, "delivered", txid + ".msg");
            File.WriteAllBytes(target, Enumerable.Range(1, count).SelectMany(n => _chunks[n]).ToArray());
            Console.WriteLine("Delivered " + target);
        }
    }

    private void QueueIncomingFiles()
    {
        foreach (var file in Directory.GetFiles(Path.Join(_folder, "incoming")).Order())
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(file);
                File.Delete(file);
            }
            catch (IOException)
            {
                // Still being written: taken on a later request.
                continue;
            }

            var rxid = _nextRxid++;
            var count = Math.Max(1, (data.Length + PartSize - 1) / PartSize);
            for (var number = 1; number <= count; number++)
            {
                var part = data.Skip((number - 1) * PartSize).Take(PartSize).ToArray();
                _inbox.Enqueue(new JsonObject { ["rxid"] = rxid, ["count"] = count, ["number"] = number, ["text"] = Convert.ToBase64String(part) });
            }

            Console.WriteLine($"Queued {Path.GetFileName(file)} as rxid {rxid} in {count} part(s)");
        }
    }
}
