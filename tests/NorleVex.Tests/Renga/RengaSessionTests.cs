/*
 * Checks the HTTP side of a Renga session and the command-line parsing that creates one. A helper
 * starts an HttpListener on a free loopback port that answers a single screenshot request and
 * records its method, path, token header and JSON body. It then calls the session's TakeScreenShot
 * delegate against that listener and returns the outcome. The last theory feeds argument lists to
 * NorleVexApp.TryCreateSession.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using NorleVex.Contracts;
using NorleVex.Models;
using Xunit;

namespace NorleVex.Tests.Renga;

public class RengaSessionTests
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private sealed record Seen(string? Method, string? Path, string? Token, ScreenshotRequest? Body);

    // Serves one request on a free loopback port with the given answer, and records what came in.
    private static async Task<(Seen Seen, Exception? Error, string? Path)> ScreenshotAsync(int status, object answer)
    {
        // Port 0 makes the OS pick a free port, and the probe is stopped so that the HttpListener
        // can bind the same port next.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The server task serves exactly one request, then closes the response and returns what it
        // saw.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = await JsonSerializer.DeserializeAsync<ScreenshotRequest>(context.Request.InputStream, Web);
            var seen = new Seen(context.Request.HttpMethod, context.Request.Url?.AbsolutePath,
                context.Request.Headers[NorleVexProtocol.TokenHeader], body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer, Web)));
            context.Response.Close();
            return seen;
        });

        var session = new NorleVexSession(new Uri($"http://127.0.0.1:{port}/"), "t0k", "s1", 0, 0);
        var sessionContext = SessionContext.Create(session);
        Assert.Equal("s1", sessionContext.SessionId);
        // The wait is capped at ten seconds, so a request that never arrives ends in a timeout
        // instead of hanging the test.
        var served = serve.WaitAsync(TimeSpan.FromSeconds(10));
        try
        {
            string? path = await sessionContext.TakeScreenShot!("/tmp/shots");
            return (await served, null, path);
        }
        catch (Exception ex)
        {
            // On failure the exception is returned rather than thrown, so callers can assert on
            // its message.
            return (await served, ex, null);
        }
    }

    [Fact]
    public async Task TakeScreenShot_posts_the_directory_with_the_token_and_returns_the_path()
    {
        var (seen, error, path) = await ScreenshotAsync(200, new ScreenshotResponse { Path = "/tmp/shots/view.png" });

        Assert.Null(error);
        Assert.Equal("/tmp/shots/view.png", path);
        Assert.Equal(("POST", NorleVexProtocol.ScreenshotPath, "t0k"), (seen.Method, seen.Path, seen.Token));
        Assert.Equal("/tmp/shots", seen.Body?.OutputDirectory);
    }

    /// <summary>
    /// A 200 answer carrying an ErrorResponse and a 401 both make the call throw, with the server's
    /// error text in the message.
    /// </summary>
    [Theory]
    [InlineData(200, "No active 3D view")]
    [InlineData(401, "Missing or wrong token")]
    public async Task TakeScreenShot_fails_on_an_error_answer_or_a_refused_request(int status, string reason)
    {
        var (_, error, path) = await ScreenshotAsync(status, new ErrorResponse { Error = reason });

        Assert.Null(path);
        Assert.Contains(reason, error?.Message);
    }

    /// <summary>
    /// A session starts from either the norlevex URI with a percent-encoded endpoint or from flags;
    /// without a sessionId it is named unknown. A non-loopback host, a missing token or no
    /// arguments give null.
    /// </summary>
    [Theory]
    [InlineData("abc", "norlevex://renga?endpoint=http%3A%2F%2F127.0.0.1%3A60000%2F&token=t&sessionId=abc")]
    [InlineData("unknown", "--renga-endpoint http://localhost:60000 --token t")]
    [InlineData(null, "norlevex://renga?endpoint=http%3A%2F%2F10.0.0.5%3A60000%2F&token=t&sessionId=abc")]
    [InlineData(null, "--renga-endpoint http://127.0.0.1:60000")]
    [InlineData(null, "")]
    public void TryCreateSession_starts_a_session_only_for_a_loopback_endpoint_with_a_token(string? sessionId, string commandLine)
    {
        var session = NorleVexApp.TryCreateSession(commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        Assert.Equal(sessionId, session?.SessionId);
        // TakeScreenShot is set exactly when a session was created.
        Assert.Equal(sessionId is not null, session?.TakeScreenShot is not null);
    }
}
