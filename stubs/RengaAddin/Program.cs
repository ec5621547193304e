// Stand-in for the Renga add-in: the part of the Renga CAD host that starts NorleVex and takes
// screenshots of the Renga view for it. The CAD host can't be had here, so this plain server
// answers the add-in's HTTP contract (NorleVex.Contracts) on 127.0.0.1 and draws a plain picture
// (a gradient under a grid) of the requested size instead of the CAD view.
// Run: dotnet run --project stubs/RengaAddin -- --port 60000 [--token T]
using System.Security.Cryptography;
using NorleVex.Contracts;

var builder = WebApplication.CreateBuilder(args);
int port = int.TryParse(builder.Configuration["port"], out var p) ? p : 60000;
string token = builder.Configuration["token"] is { Length: > 0 } t ? t : Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
string sessionId = Guid.NewGuid().ToString("N")[..12];
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.Use(async (context, next) =>
{
    if (context.Request.Headers[NorleVexProtocol.TokenHeader] != token)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new ErrorResponse { Error = "Missing or wrong token." });
        return;
    }
    await next();
});

app.MapGet(NorleVexProtocol.HealthPath, () => new HealthResponse { SessionId = sessionId });
app.MapGet(NorleVexProtocol.SessionPath, () => new SessionResponse { SessionId = sessionId });
app.MapPost(NorleVexProtocol.ScreenshotPath, (ScreenshotRequest request) =>
{
    if (request.Width is < 1 or > 8192 || request.Height is < 1 or > 8192)
        return Results.BadRequest(new ScreenshotResponse { Error = "Width and Height must be 1..8192." });
    if (!Directory.Exists(request.OutputDirectory))
        return Results.BadRequest(new ScreenshotResponse { Error = $"No such directory: '{request.OutputDirectory}'." });

    string path = Path.Combine(request.OutputDirectory, $"renga-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
    File.WriteAllBytes(path, Png.Draw(request.Width, request.Height));
    return Results.Ok(new ScreenshotResponse { Path = path });
});

var session = new NorleVexSession(new Uri($"http://127.0.0.1:{port}/"), token, sessionId, Environment.ProcessId, 0);
Console.WriteLine("Start NorleVex with either of:");
Console.WriteLine($"  \"{session.ToUriString()}\"");
Console.WriteLine($"  --renga-endpoint {session.ScreenshotEndpoint} --token {token} --session-id {sessionId}");
app.Run();

static class Png
{
    // A colour gradient under a 32-pixel grid, encoded as 8-bit RGB.
    public static byte[] Draw(int width, int height)
    {
        var raw = new byte[(width * 3 + 1) * height];
        for (int y = 0, i = 0; y < height; y++)
        {
            raw[i++] = 0; // filter: none
            for (int x = 0; x < width; x++)
            {
                bool grid = x % 32 == 0 || y % 32 == 0;
                raw[i++] = grid ? (byte)60 : (byte)(90 + 120 * x / width);
                raw[i++] = grid ? (byte)60 : (byte)(140 + 80 * y / height);
                raw[i++] = grid ? (byte)60 : (byte)(230 - 100 * y / height);
            }
        }

        return PngEncoder.Encode(raw, width, height);
    }
}
