/*
 * Runs a fake NorleVex API on a free loopback port, so a client under test can be pointed at Base
 * and its traffic checked afterwards. A background loop passes each incoming request to Handle.
 * Handle records the path, Authorization header and body, then picks a reply by path: a scripted
 * refusal or a workflow id for queue requests, a pending status and then FinalStatus for polls,
 * fixed text for transcription, and the PNG bytes for anything else. Tests set the public
 * properties before the client runs and read Requests, LastQueued and Polls afterwards. Dispose
 * closes the listener, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using NorleVex.Services;
using static NorleVex.Services.NorleVexApiWire;

namespace NorleVex.Tests.Api;

/// <summary>The NorleVex API's wire format on a loopback HttpListener, answering as scripted and recording every request.</summary>
internal sealed class FakeNorleVexApi : IDisposable
{
    /// <summary>
    /// Sent as the body of every request whose path matches none of the JSON branches in Handle,
    /// such as a download of an output path.
    /// </summary>
    public static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    private readonly HttpListener _listener = new();
    public string Base { get; }
    public List<(string Path, string? Auth, string Body)> Requests { get; } = [];
    /// <summary>
    /// Counted per status path: polls 1 to PendingPolls get an empty StatusResponse, and later ones
    /// get FinalStatus. With the default of 1, the second poll of a workflow finishes it.
    /// </summary>
    public int PendingPolls { get; set; } = 1;
    public string FinalStatus { get; set; } = StatusDone;
    public string? FailReason { get; set; }
    /// <summary>
    /// Zero accepts queue requests; any other value becomes the HTTP status of every queue request,
    /// with an ErrorResponse body.
    /// </summary>
    public int RefuseStatus { get; set; }
    public string? RefuseReason { get; set; }

    public FakeNorleVexApi()
    {
        // Port 0 lets the OS choose a free port; the probe is stopped so that HttpListener can
        // bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Base = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Base + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                // Once Dispose has closed the listener, GetContextAsync throws and the filter ends
                // the loop quietly.
                try { Handle(await _listener.GetContextAsync()); }
                catch (Exception) when (!_listener.IsListening) { return; }
            }
        });
    }

    /// <summary>
    /// Reads the body of the most recent request to path; Last throws if that path was never
    /// requested.
    /// </summary>
    public QueueRequest LastQueued(string path) =>
        JsonSerializer.Deserialize<QueueRequest>(Requests.Last(r => r.Path == path).Body)!;

    /// <summary>
    /// Counts status requests across all workflow ids together.
    /// </summary>
    public int Polls => Requests.Count(r => r.Path.StartsWith("/app/status/"));

    private void Handle(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        var body = new StreamReader(context.Request.InputStream).ReadToEnd();
        int count;
        lock (Requests)
        {
            Requests.Add((path, context.Request.Headers["Authorization"], body));
            // Counted under the same lock as the Add, so each status path (one per workflow id)
            // keeps its own poll number.
            count = Requests.Count(r => r.Path == path);
        }
        object? json = null;
        if (path.StartsWith("/app/queue") && RefuseStatus != 0)
        {
            context.Response.StatusCode = RefuseStatus;
            json = new ErrorResponse { Error = "refused", Reason = RefuseReason };
        }
        else if (path.StartsWith("/app/queue"))
        {
            var video = JsonSerializer.Deserialize<QueueRequest>(body)!.MediaType == MediaVideo;
            // Built from the total request count and the media type; for example, a video queued
            // as the third request gives "w3.mp4". The finished status echoes the last path
            // segment as "../output/w3.mp4", so the extension carries through to the output.
            json = new QueueResponse { WorkflowId = $"w{Requests.Count}{(video ? ".mp4" : ".png")}" };
        }
        else if (path.StartsWith("/app/status/"))
            json = count <= PendingPolls ? new StatusResponse() : new StatusResponse
            {
                Status = FinalStatus, Reason = FailReason,
                Outputs = FinalStatus == StatusDone ? ["../output/" + path.Split('/')[^1]] : [],
            };
        else if (path == "/app/transcribePrompt")
            json = new TranscribeResponse { Text = "у озера" };
        context.Response.ContentType = json is null ? "image/png" : "application/json";
        // Serialized with the runtime type so that every property of the chosen response type is
        // written.
        var bytes = json is null ? Png : JsonSerializer.SerializeToUtf8Bytes(json, json.GetType());
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
