/*
 * Shared plumbing for the state handlers: HTTP access to the device, chunked uploads and a retry
 * loop. SendHttpRequest makes one blocking GET with 10-second limits and turns the reply into a
 * Response, and GetHttpData and SendHttpData build on it. RepeatUntilSuccess repeats an attempt
 * until it returns true, logging exceptions and sleeping between tries, and stops early only when
 * Globals.Terminating is set.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Web;
using IxnoMex.ELog.Config;
using IxnoMex.ELog.DataModels;
using IxnoMex.ELog.EventHandling;
using IxnoMex.ELog.Program;
using Serilog;
using Serilog.Events;

namespace IxnoMex.ELog.StateHandlers;

public abstract class StateHandlerBase
{
    protected readonly ConfigManager _configManager;
    protected readonly ILogger _logger;
    protected readonly EventManager _eventManager;

    protected StateHandlerBase(ConfigManager configManager, ILogger logger, EventManager eventManager)
    {
        _configManager = configManager;
        _logger = logger;
        _eventManager = eventManager;
    }

    /// <summary>
    /// Retries every StatusInterval ms until a reply has a status part. If Terminating ends the
    /// loop first, the result is the last reply assigned, or the empty initial Response whose parts
    /// are null.
    /// </summary>
    protected IxnoMex.ELog.DataModels.Response GetHttpData()
    {
        IxnoMex.ELog.DataModels.Response response = new IxnoMex.ELog.DataModels.Response();
        RepeatUntilSuccess(() =>
        {
            response = SendHttpRequest(_configManager.Endpoint, "");
            return response?.status != null;
        }, "Exception while sending HTTP request", _configManager.StatusInterval);
        return response;
    }

    /// <summary>
    /// Sends chunks from number through count, where count is the length divided by ChunkSize,
    /// rounded up. For example, 300 bytes with a size of 128 gives count 3 and chunks of 128, 128
    /// and 44 bytes. An empty payload gives count 0 and sends nothing. A number below 1 is raised
    /// to 1. A failed chunk is logged and sent again, because number only advances on success, and
    /// every attempt is followed by a one-second pause.
    /// </summary>
    protected void SendHttpData(int txid, Memory<byte> sendData, int number = 1)
    {
            number = Math.Max(1, number);
            int count = (int)Math.Ceiling((double)sendData.Length / (double)_configManager.ChunkSize);
            while (number <= count)
            {
                _logger.Information($"Transferring bytes, txid={txid}, number={number}, count={count}");
                try
                {
                    int chunkLength = _configManager.ChunkSize;
                    if (number == count)
                    {
                        chunkLength = sendData.Length - _configManager.ChunkSize * (number - 1);
                    }
                    Memory<byte> chunk = sendData.Slice(_configManager.ChunkSize * (number - 1), chunkLength);
                    // The bytes are Base64-encoded and then URL-encoded, so the '+', '/' and '='
                    // characters do not alter the query string.
                    string data = HttpUtility.UrlEncode(Convert.ToBase64String(chunk.ToArray()));
                    SendHttpRequest(_configManager.Endpoint, $"?txid={txid}&count={count}&number={number}&txtext={data}");
                    number++;
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Exception while sending HTTP request");
                }
                System.Threading.Thread.Sleep(1000);
            }
    }

    /// <summary>
    /// The URL is http, the given ip, the path /m2m.html, and then the raw parameter text. Callers
    /// pass either an empty string or a query that starts with '?'.
    /// </summary>
    protected IxnoMex.ELog.DataModels.Response SendHttpRequest(string ip, string parameters)
    {
        string urlString = "http://" + ip + "/m2m.html" + parameters;
        _logger.Debug("Sending HTTP request: " + urlString);
        using var client = new HttpClient();

        var getTask = client.GetAsync(urlString);
        // The waits block the calling thread. Each step gets 10 seconds before an
        // HttpRequestException, which the callers' retry loops catch.
        if (!getTask.Wait(10000))
            throw new HttpRequestException("Task failed to complete in timely fashion");

        using var response = getTask.Result;
        _logger.Debug($"Got response status code: {response.StatusCode} ({(int)response.StatusCode})");
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException($"Received unexpected status code: {(int)response.StatusCode} ({response.StatusCode})");

        var readTask = response.Content.ReadAsStringAsync();
        if (!readTask.Wait(10000))
            throw new HttpRequestException("Failed to receive content body in timely fashion");

        var body = readTask.Result;

        // Without Debug logging the body is deserialized directly; the reformatting below only
        // serves the logged text.
        if (!_logger.IsEnabled(LogEventLevel.Debug))
            return JsonSerializer.Deserialize<IxnoMex.ELog.DataModels.Response>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        try
        {
            // Round-trips the body through a generic object with relaxed escaping, so non-ASCII
            // text is logged as written. Any failure keeps the original body, and the final
            // deserialize reads the same data either way.
            body = JsonSerializer.Serialize(JsonSerializer.Deserialize<object>(body), new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                PropertyNameCaseInsensitive = true
            });
        }
        catch (Exception)
        {
        }

        _logger.Debug("Got response body: " + body);
        return JsonSerializer.Deserialize<IxnoMex.ELog.DataModels.Response>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }

    /// <summary>
    /// Returns when the action returns true or when Globals.Terminating is set; a false result or
    /// an exception waits waitForMs and then tries again. The full exception is logged only at
    /// Debug or Verbose, and otherwise just its message. The flag is checked before sleeping, so a
    /// stop request does not wait out one more delay.
    /// </summary>
    protected void RepeatUntilSuccess(Func<bool> action, string messageOnException, int waitForMs = 1000)
    {
        while (!Globals.Terminating)
        {
            try
            {
                if (action.Invoke())
                    break;
            }
            catch (Exception ex)
            {
                if (_logger.IsEnabled(LogEventLevel.Verbose) || _logger.IsEnabled(LogEventLevel.Debug))
                {
                    _logger.Error(ex, messageOnException);
                }
                else
                {
                    _logger.Error(messageOnException + ": " + ex.Message);
                }
            }

            if (!Globals.Terminating) System.Threading.Thread.Sleep(waitForMs);
        }
    }
}
