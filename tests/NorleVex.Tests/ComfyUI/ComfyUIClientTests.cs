/*
 * Tests ComfyUIClient against LoopbackServer, an HttpListener on a free loopback port that answers
 * ComfyUI's prompt, websocket, history and view endpoints. Each test scripts the websocket
 * messages and the history JSON, calls GetResultAsync or GetViewAsync, and checks the returned
 * bytes, the thrown exception or the recorded requests. /view echoes the requested file name as
 * the image body, so decoding the returned images shows which outputs were downloaded and in what
 * order. Each recorded request is the raw URL, a space, then the body.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using ComfyUI;
using Xunit;

namespace NorleVex.Tests.ComfyUI;

public sealed class ComfyUIClientTests {
    // A loopback ComfyUI: /prompt queues "p1", /ws sends Messages, /history answers History once the
    // last message is on its way ("{}" before; at once when there are none), /view answers the requested file name as the image's bytes.
    private sealed class LoopbackServer : IDisposable {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Written by the websocket handler's task and read by the /history handler on another
        /// task.
        /// </summary>
        private volatile bool _lastSent;
        public string Url { get; }
        public string[] Messages { get; init; } = [];
        public string History { get; init; } = "{}";
        public List<string> Requests { get; } = [];

        public LoopbackServer() {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () => {
                while (true) {
                    HttpListenerContext ctx;
                    // Any failure to accept ends the loop, including the exception raised when
                    // Dispose closes the listener. Each request runs on its own task, so an open
                    // websocket does not block /history or /view.
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    _ = Task.Run(() => Handle(ctx));
                }
            });
        }

        private async Task Handle(HttpListenerContext ctx) {
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            lock (Requests) Requests.Add(ctx.Request.RawUrl + " " + body);
            if (ctx.Request.IsWebSocketRequest) {
                var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                foreach (var m in Messages) {
                    // Set before the send, so /history may answer the real entry while the last
                    // message is still in flight. It compares by value, so an earlier message
                    // equal to the last one also sets it.
                    _lastSent = m == Messages[^1];
                    // Messages starting with '{' go out as text frames; any other message goes out
                    // as a binary frame, like a preview image.
                    await ws.SendAsync(Encoding.UTF8.GetBytes(m), m.StartsWith('{') ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, default);
                }
                // Keeps the socket open until the client sends or closes; any error there is
                // ignored.
                try { await ws.ReceiveAsync(new byte[16], default); } catch { }
                return;
            }
            // /prompt always queues "p1". Every other path, /view included, echoes the filename
            // query value, or "" when there is none.
            var reply = Encoding.UTF8.GetBytes(ctx.Request.Url!.AbsolutePath switch {
                "/prompt" => """{"prompt_id": "p1", "number": 0}""",
                "/history" => _lastSent || Messages.Length == 0 ? History : "{}",
                _ => ctx.Request.QueryString["filename"] ?? "",
            });
            await ctx.Response.OutputStream.WriteAsync(reply);
            ctx.Response.Close();
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// An executing message with a null node for p1, which the tests use as the end of the run.
    /// </summary>
    private const string Done = """{"type": "executing", "data": {"node": null, "prompt_id": "p1"}}""";

    [Fact]
    public async Task GetResultAsync_DownloadsEachOutputImageOnceThePromptIsDone() {
        // The client must skip the binary preview, the finish of another prompt, a node start, a
        // 5000-character progress message and a cached notice before Done arrives. From the
        // history it should take only p1's node-9 images: node 10 has text only, and p0 belongs to
        // another prompt.
        using var server = new LoopbackServer {
            Messages = ["binary preview",
                """{"type": "executing", "data": {"node": null, "prompt_id": "other"}}""",
                """{"type": "executing", "data": {"node": "3", "prompt_id": "p1"}}""",
                "{\"type\": \"progress\", \"data\": {\"prompt_id\": \"p1\", \"note\": \"" + new string('x', 5000) + "\"}}",
                """{"type": "execution_cached", "data": {"nodes": [], "prompt_id": "p1"}}""", Done],
            History = """
                {"p0": {"outputs": {}}, "p1": {"outputs": {
                    "9": {"images": [{"filename": "a.png", "subfolder": "", "type": "output"}, {"filename": "b.png", "subfolder": "s", "type": "temp"}]},
                    "10": {"text": ["no images"]}}}}
                """,
        };
        using var client = new ComfyUIClient(server.Url);

        var images = await client.GetResultAsync("""{"9": {"class_type": "SaveImage", "inputs": {}}}""", timeout: TimeSpan.FromSeconds(20),
            cancellationToken: TestContext.Current.CancellationToken);

        Assert.Equal(["a.png", "b.png"], images.Select(Encoding.UTF8.GetString));
        // Splitting "/ws?clientId=ID " on '=' and ' ' gives ["/ws?clientId", "ID", ""], so element
        // 1 is the id the socket used.
        var clientId = server.Requests.Single(r => r.StartsWith("/ws?clientId=")).Split('=', ' ')[1];
        Assert.Contains($"\"client_id\":\"{clientId}\"", server.Requests.Single(r => r.StartsWith("/prompt ")));
        // b.png has a non-default subfolder and type, so both appear in its query; the trailing
        // space is the empty body.
        Assert.Contains("/view?filename=b.png&subfolder=s&type=temp ", server.Requests);
    }

    [Fact(Timeout = 30000)]
    public async Task GetResultAsync_FindsAPromptThatEndedBeforeTheSocketOpened() {
        // With no messages, /history answers at once, so the result must come from history alone.
        using var server = new LoopbackServer {
            History = """{"p1": {"outputs": {"9": {"images": [{"filename": "a.png"}]}}}}""",
        };
        using var client = new ComfyUIClient(server.Url);

        var images = await client.GetResultAsync("{}", timeout: TimeSpan.FromSeconds(20),
            cancellationToken: TestContext.Current.CancellationToken);

        Assert.Equal(["a.png"], images.Select(Encoding.UTF8.GetString));
    }

    [Theory(Timeout = 30000)]
    [InlineData("""{"type": "execution_error", "data": {"prompt_id": "p1", "message": "No outputs", "exception": "ValueError"}}""",
        "Prompt execution failed: No outputs (Exception: ValueError)")]
    [InlineData(Done, "History not found for prompt p1")]
    [InlineData("binary preview, then silence", "Prompt p1 did not complete within 3 seconds.")]
    // A prompt that failed before the socket opened: no messages, its history entry says so.
    [InlineData("", "Prompt execution failed: Unknown error (Exception: Unknown)",
        """{"p1": {"outputs": {}, "status": {"status_str": "error", "completed": false}}}""")]
    public async Task GetResultAsync_FailsOnExecutionErrorMissingHistoryOrTimeout(string message, string expected,
        string history = """{"p0": {"outputs": {}}}""") {
        // An empty message means no socket messages, so the scripted history is served
        // immediately.
        using var server = new LoopbackServer { Messages = message == "" ? [] : [message], History = history };
        using var client = new ComfyUIClient(server.Url);

        var ex = await Assert.ThrowsAnyAsync<Exception>(() => client.GetResultAsync("{}", timeout: TimeSpan.FromSeconds(3),
            cancellationToken: TestContext.Current.CancellationToken));

        // An execution error reaches the caller wrapped as "Invalid message format".
        var cause = ex.InnerException ?? ex;
        // The binary-only case never finishes, so the 3-second timeout gives TimeoutException.
        // Done with the default history (p0 only) gives "History not found", and the other cases
        // give InvalidOperationException.
        Assert.IsType(message.StartsWith("binary") ? typeof(TimeoutException) : typeof(InvalidOperationException), cause);
        Assert.Equal(expected, cause.Message);
    }

    [Theory]
    [InlineData("a b.png", null, null, "/view?filename=a%20b.png")]
    [InlineData(null, "", "output", "/view?filename=")]
    [InlineData("x.png", "s/t", "temp", "/view?filename=x.png&subfolder=s%2Ft&type=temp")]
    [InlineData("x.png", null, "input", "/view?filename=x.png&type=input")]
    public async Task GetViewAsync_SendsFilenameAndOnlyNonDefaultSubfolderAndType(string? file, string? subfolder, string? type, string expected) {
        using var server = new LoopbackServer();
        using var client = new ComfyUIClient(server.Url);

        await client.GetViewAsync(new OutputImage { Filename = file, Subfolder = subfolder, Type = type });

        // Only one request may be made; its body is empty, so the recorded line ends in a space.
        Assert.Equal(expected + " ", Assert.Single(server.Requests));
    }
}
