// Stand-in for the Renga add-in: the part of the Renga CAD host that starts NorleVex and takes
// screenshots of the Renga view for it. The CAD host can't be had here, so this plain server
// answers the add-in's HTTP contract (NorleVex.Contracts) on 127.0.0.1 and draws a plain picture
// (a gradient under a grid) of the requested size instead of the CAD view.
// Run: dotnet run --project stubs/RengaAddin -- --port 60000 [--token T]
using System.IO.Compression;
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

        using var zipped = new MemoryStream();
        using (var z = new ZLibStream(zipped, CompressionLevel.Fastest, leaveOpen: true))
            z.Write(raw);

        var header = new byte[13];
        WriteInt(header, 0, width);
        WriteInt(header, 4, height);
        header[8] = 8; // bit depth
        header[9] = 2; // colour type: RGB

        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", zipped.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var buf = new byte[data.Length + 12];
        WriteInt(buf, 0, data.Length);
        for (int i = 0; i < 4; i++) buf[4 + i] = (byte)type[i];
        data.CopyTo(buf, 8);
        WriteInt(buf, buf.Length - 4, (int)Crc(buf.AsSpan(4, data.Length + 4)));
        s.Write(buf);
    }

    static uint Crc(ReadOnlySpan<byte> bytes)
    {
        uint c = 0xFFFFFFFF;
        foreach (byte b in bytes)
        {
            c ^= b;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }

    static void WriteInt(byte[] buf, int at, int value) =>
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(at), value);
}
