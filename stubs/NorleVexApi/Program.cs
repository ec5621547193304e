// Stand-in for the NorleVex web API (render, edit, status, transcribe), which can't be had here.
// Bound to 127.0.0.1; every /app call needs "Authorization: Bearer <key>" (else 401), the key kept to
// its ASCII letters and digits as the program's key dialog keeps it. Each result is
// computed from its request with ffmpeg (Debian: ffmpeg, fonts-dejavu-core): an image of the prompt
// and options over a colour taken from them, with the input image, at the requested aspect ratio; a
// video of the requested length and resolution; an edit recoloured with its marked areas framed; a
// transcription that describes the audio received (no speech recognition here).
// Start: dotnet run --project stubs/NorleVexApi -- --port 8787 --key <key>
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using static NorleVex.Services.NorleVexApiWire;

const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
var builder = WebApplication.CreateBuilder(args);
var port = int.Parse(builder.Configuration["port"] ?? "8787");
var key = builder.Configuration["key"];
if (string.IsNullOrWhiteSpace(key))
{
    Console.Error.WriteLine("usage: NorleVexApi --port 8787 --key <key>");
    return 2;
}
key = new string(key.Where(char.IsAsciiLetterOrDigit).ToArray());
builder.WebHost.ConfigureKestrel(o => { o.Listen(IPAddress.Loopback, port); o.Limits.MaxRequestBodySize = null; });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var work = Directory.CreateTempSubdirectory("norlevex-api-").FullName;
var jobs = new ConcurrentDictionary<string, StatusResponse>();

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization != "Bearer " + key)
    {
        context.Response.StatusCode = 401;
        await context.Response.WriteAsJsonAsync(new ErrorResponse { Error = "Wrong API key." });
        return;
    }
    await next();
});

app.MapPost("/app/queuePrompt", (QueueRequest r) => Queue(r, false));
app.MapPost("/app/queuePromptRouterAi", (QueueRequest r) => Queue(r, false));
app.MapPost("/app/queueEditPromptRouterAi", (QueueRequest r) => Queue(r, true));
app.MapGet("/app/status/{id}", (string id) => jobs.TryGetValue(id, out var s)
    ? Results.Json(s) : Results.Json(new ErrorResponse { Error = "Unknown workflow." }, statusCode: 404));
app.MapGet("/app/output/{name}", (string name) =>
{
    var path = Path.Combine(work, Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, name.EndsWith(".mp4") ? "video/mp4" : "image/png") : Results.NotFound();
});
app.MapPost("/app/transcribePrompt", async (TranscribeRequest r) =>
{
    var ext = new string(r.Format.Where(char.IsLetterOrDigit).ToArray());
    var path = Path.Combine(work, $"audio-{Guid.NewGuid():N}.{(ext.Length > 0 ? ext : "bin")}");
    await File.WriteAllBytesAsync(path, r.Audio);
    try
    {
        var probe = await Run("ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", path);
        var seconds = double.Parse(probe.Trim(), CultureInfo.InvariantCulture).ToString("0.0", CultureInfo.InvariantCulture);
        var text = r.Language == "ru"
            ? $"голосовая запись {seconds} с, {r.Format}, {r.Audio.Length} байт"
            : $"voice recording of {seconds} s, {r.Format}, {r.Audio.Length} bytes";
        return Results.Json(new TranscribeResponse { Text = text });
    }
    catch (Exception ex)
    {
        return Results.Json(new ErrorResponse { Error = "Unreadable audio: " + ex.Message }, statusCode: 422);
    }
    finally { File.Delete(path); }
});

Console.WriteLine($"NorleVex API stand-in on http://127.0.0.1:{port}, files in {work}");
await app.RunAsync();
return 0;

IResult Queue(QueueRequest r, bool edit)
{
    if (edit && r.InputFile is null)
        return Results.Json(new ErrorResponse { Error = "An edit needs its source file." }, statusCode: 400);
    var id = Guid.NewGuid().ToString("N");
    jobs[id] = new StatusResponse();
    Console.WriteLine($"{id}: {(edit ? "edit" : "render")} {r.MediaType} model={r.Model} ratio={r.AspectRatio} " +
                      $"{r.DurationSeconds}s {r.Resolution} input={r.InputFile?.Name} root={r.RootPromptId}");
    _ = Task.Run(async () =>
    {
        await Task.Delay(1000); // the first polls see "pending"
        try
        {
            var name = await RenderAsync(id, r, edit);
            jobs[id] = new StatusResponse { Status = StatusDone, Outputs = ["../output/" + name] };
        }
        catch (Exception ex)
        {
            jobs[id] = new StatusResponse { Status = StatusFailed, Error = ex.Message };
        }
        Console.WriteLine($"{id}: {jobs[id].Status} {jobs[id].Error}");
    });
    return Results.Json(new QueueResponse { WorkflowId = id });
}

async Task<string> RenderAsync(string id, QueueRequest r, bool edit)
{
    var video = r.MediaType == MediaVideo;
    var name = id + (video ? ".mp4" : ".png");
    string? input = null;
    if (r.InputFile is { } file)
    {
        input = Path.Combine(work, "in-" + id + Path.GetExtension(Path.GetFileName(file.Name)));
        await File.WriteAllBytesAsync(input, file.Data);
    }
    var textFile = Path.Combine(work, id + ".txt");
    var args = new List<string> { "-y", "-v", "error" };
    var encode = video ? new[] { "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-an" } : ["-frames:v", "1"];
    if (edit)
    {
        // The source recoloured by a hue turn taken from the prompt, its marked areas framed, the prompt below.
        await File.WriteAllTextAsync(textFile, Wrap(r.Prompt, 60, 6) + $"\n[{r.Model ?? "default"}]");
        var filter = $"scale=trunc(iw/2)*2:trunc(ih/2)*2,hue=h={60 + Hash(r.Prompt)[0] % 240}:s=1.5";
        foreach (Match m in Regex.Matches(r.Prompt, @"x=([\d.]+), y=([\d.]+), width=([\d.]+), height=([\d.]+)"))
            filter += $",drawbox=x=iw*{m.Groups[1]}:y=ih*{m.Groups[2]}:w=iw*{m.Groups[3]}:h=ih*{m.Groups[4]}:color=yellow:t=6";
        filter += $",{Text(textFile, "h/36", "h-th-24")}";
        args.AddRange(["-i", input!, "-vf", filter]);
        if (video && r.DurationSeconds > 0)
            args.AddRange(["-t", r.DurationSeconds.ToString()]);
    }
    else
    {
        var seconds = r.DurationSeconds > 0 ? r.DurationSeconds : 5;
        var shortSide = !video ? 768 : r.Resolution == "4K" ? 2160 : int.TryParse(r.Resolution?.TrimEnd('p'), out var p) ? p : 720;
        var (w, h) = Size(r.AspectRatio ?? "16:9", shortSide);
        var hash = Hash(r.Prompt + r.Model + r.AspectRatio);
        await File.WriteAllTextAsync(textFile, Wrap(r.Prompt, 40, 10) +
            $"\n\n{r.Model ?? "default"} · {r.AspectRatio ?? "16:9"} · {w}x{h}" + (video ? $" · {seconds} s" : ""));
        args.AddRange(["-f", "lavfi", "-i", $"color=c=0x{hash[0] / 2:x2}{hash[1] / 2:x2}{hash[2] / 2:x2}:s={w}x{h}:r=24" + (video ? $":d={seconds}" : "")]);
        // The input image, fitted, over the colour; a video also gets a marker that runs its length.
        if (input != null)
            args.AddRange(video ? ["-loop", "1", "-t", seconds.ToString(), "-i", input] : ["-i", input]);
        var graph = (input == null ? "[0:v]" : $"[1:v]scale={w}:{h}:force_original_aspect_ratio=decrease[in];[0:v][in]overlay=(W-w)/2:(H-h)/2,")
                    + Text(textFile, $"{Math.Min(w, h) / 24}", input == null ? "(h-th)/2" : "h-th-32")
                    + (video ? $",drawtext=fontfile={Font}:text='▶':fontsize=16:fontcolor=white:x=(w-tw)*t/{seconds}:y=h-th-4" : "");
        args.AddRange(["-filter_complex", graph]);
        if (video)
            args.AddRange(["-t", seconds.ToString()]);
    }
    args.AddRange(encode);
    args.Add(Path.Combine(work, name));
    try
    {
        await Run("ffmpeg", args.ToArray());
    }
    finally
    {
        File.Delete(textFile);
        if (input != null)
            File.Delete(input);
    }
    return name;
}

static string Text(string textFile, string size, string y) =>
    $"drawtext=fontfile={Font}:textfile={textFile}:expansion=none:fontcolor=white:fontsize={size}:line_spacing=6" +
    $":x=(w-tw)/2:y={y}:box=1:boxcolor=black@0.5:boxborderw=12";

static byte[] Hash(string text) => SHA256.HashData(Encoding.UTF8.GetBytes(text));

static (int W, int H) Size(string ratio, int shortSide)
{
    var m = Regex.Match(ratio, @"^(\d+):(\d+)$");
    var a = m.Success ? double.Parse(m.Groups[1].Value) / double.Parse(m.Groups[2].Value) : 16.0 / 9;
    int Even(double v) => (int)Math.Round(v / 2) * 2;
    return a >= 1 ? (Even(shortSide * a), shortSide) : (shortSide, Even(shortSide / a));
}

static string Wrap(string text, int width, int maxLines)
{
    var lines = new List<string> { "" };
    foreach (var word in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
    {
        if (lines[^1].Length > 0 && lines[^1].Length + word.Length >= width)
            lines.Add("");
        lines[^1] += (lines[^1].Length > 0 ? " " : "") + word;
    }
    return string.Join("\n", lines.Take(maxLines)) + (lines.Count > maxLines ? " …" : "");
}

static async Task<string> Run(string exe, params string[] args)
{
    var start = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (var arg in args)
        start.ArgumentList.Add(arg);
    using var process = Process.Start(start)!;
    var output = process.StandardOutput.ReadToEndAsync();
    var error = await process.StandardError.ReadToEndAsync();
    await process.WaitForExitAsync();
    if (process.ExitCode != 0)
        throw new InvalidOperationException($"{exe} failed: {error.Trim()}");
    return await output;
}
