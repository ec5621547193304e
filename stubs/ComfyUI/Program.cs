// Stand-in for a ComfyUI server (none can be had here), plain: the HTTP and WebSocket routes that
// NorleVex/src/ComfyUI/ComfyUIClient.cs calls, bound to 127.0.0.1. It runs each queued workflow
// (API format) by drawing PNGs computed from it: size and batch from the latent-image node upstream of
// each SaveImage/PreviewImage node, colours and pattern from a hash of those upstream nodes (and of a
// LoadImage node's uploaded file). A workflow it cannot run ends in "execution_error".
// Start: dotnet run --project stubs/ComfyUI -- --port 8188   (files under <temp>/comfyui-stand-in/<port>)
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.AspNetCore.StaticFiles;

var port = args.SkipWhile(a => a != "--port").Skip(1).FirstOrDefault() ?? "8188";
var root = Path.Combine(Path.GetTempPath(), "comfyui-stand-in", port);
foreach (var folder in new[] { "input", "output", "temp" }) Directory.CreateDirectory(Path.Combine(root, folder));

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

var gate = new SemaphoreSlim(1, 1); // guards sockets, unsent and every socket send
var sockets = new Dictionary<string, WebSocket>();
// Kept messages are delivered when that id connects; the ComfyUI server instead drops messages for
// an id with no socket.
var unsent = new Dictionary<string, List<string>>(); // for a client id whose socket is not open (yet)
var pending = new List<Job>(); // lock(pending) also guards running and number
var history = new Dictionary<string, JsonObject>();
var queue = Channel.CreateUnbounded<Job>();
Job? running = null;
var number = 0;
var interrupted = false;

async Task Send(string? clientId, string type, JsonObject data) {
    var text = new JsonObject { ["type"] = type, ["data"] = data }.ToJsonString();
    await gate.WaitAsync();
    try {
        if (clientId == null)
            foreach (var open in sockets.Values) await SendText(open, text);
        else if (sockets.TryGetValue(clientId, out var ws) && ws.State == WebSocketState.Open)
            await SendText(ws, text);
        else
            (unsent.TryGetValue(clientId, out var list) ? list : unsent[clientId] = []).Add(text);
    }
    finally { gate.Release(); }
}

int QueueRemaining() { lock (pending) return pending.Count + (running == null ? 0 : 1); }

// The fourth entry holds only client_id here; ComfyUI keeps the request's whole extra_data in it.
JsonArray Item(Job job) => [job.Number, job.Id, job.Prompt.DeepClone(), new JsonObject { ["client_id"] = job.ClientId },
    new JsonArray(job.Prompt.Where(n => IsOutput(n.Value)).Select(n => (JsonNode?)n.Key).ToArray())];

void Collect(JsonObject prompt, string id, SortedDictionary<string, JsonObject> seen) {
    if (seen.ContainsKey(id)) return;
    if (prompt[id] is not JsonObject node || ClassOf(node) == null)
        throw new WorkflowError($"Node {id} is missing from the prompt", id, null);
    seen[id] = node;
    foreach (var (_, input) in node["inputs"] as JsonObject ?? new JsonObject())
        if (input is JsonArray { Count: 2 } link && Str(link[0]) is { } from && link[1] is JsonValue) Collect(prompt, from, seen);
}

JsonObject Run(Job job) {
    var outputs = new JsonObject();
    var ends = job.Prompt.Where(n => IsOutput(n.Value)).ToList();
    if (ends.Count == 0) throw new WorkflowError("Prompt has no outputs", null, null);
    foreach (var (id, end) in ends) {
        var upstream = new SortedDictionary<string, JsonObject>(StringComparer.Ordinal);
        Collect(job.Prompt, id, upstream);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        int w = 512, h = 512, batch = 1;
        string? latent = null;
        foreach (var (uid, node) in upstream.Where(n => n.Key != id)) {
            hash.AppendData(Encoding.UTF8.GetBytes(uid + node.ToJsonString()));
            var inputs = node["inputs"] as JsonObject;
            if (Int(inputs?["width"]) is { } iw && Int(inputs?["height"]) is { } ih) {
                (w, h, batch, latent) = (iw, ih, Int(inputs?["batch_size"]) ?? 1, uid);
            }
            if (ClassOf(node) == "LoadImage") {
                var file = Safe(Path.Combine(root, "input"), Str(inputs?["image"]) ?? "");
                if (file == null || !File.Exists(file))
                    throw new WorkflowError($"Invalid image file: {inputs?["image"]}", uid, "LoadImage");
                hash.AppendData(File.ReadAllBytes(file));
            }
        }
        // ComfyUI's EmptyLatentImage allows sides up to 16384 and batches up to 4096; this stub
        // rejects anything above 4096 and 16.
        if (w < 16 || h < 16 || w > 4096 || h > 4096 || batch < 1 || batch > 16)
            throw new WorkflowError($"Image size {w}x{h}, batch {batch} is out of range", latent, ClassOf(upstream[latent!]));
        var seed = hash.GetHashAndReset();
        var preview = ClassOf(end) == "PreviewImage";
        var (type, prefix) = preview ? ("temp", "ComfyUI_temp") : ("output", Str(end!["inputs"]?["filename_prefix"]) ?? "ComfyUI");
        var sub = Path.GetDirectoryName(prefix)?.Replace('\\', '/') ?? "";
        var dir = Safe(Path.Combine(root, type), sub)
            ?? throw new WorkflowError("Saving image outside the output folder is not allowed", id, ClassOf(end));
        Directory.CreateDirectory(dir);
        var images = new JsonArray();
        for (var i = 0; i < batch; i++) {
            if (interrupted) throw new WorkflowError("Interrupted", id, ClassOf(end)) { Interrupt = true };
            string name;
            for (var counter = 1; File.Exists(Path.Combine(dir, name = $"{Path.GetFileName(prefix)}_{counter:D5}_.png")); counter++) { }
            File.WriteAllBytes(Path.Combine(dir, name), Draw(seed, w, h, i));
            images.Add(new JsonObject { ["filename"] = name, ["subfolder"] = sub, ["type"] = type });
        }
        outputs[id] = new JsonObject { ["images"] = images };
    }
    return outputs;
}

_ = Task.Run(async () => {
    await foreach (var job in queue.Reader.ReadAllAsync()) {
        lock (pending) {
            if (!pending.Remove(job)) continue; // cleared or deleted from the queue meanwhile
            (running, interrupted) = (job, false);
        }
        var outputs = new JsonObject();
        var ok = true;
        try { outputs = Run(job); }
        catch (Exception e) {
            ok = false;
            var error = e as WorkflowError;
            await Send(job.ClientId, error?.Interrupt == true ? "execution_interrupted" : "execution_error", new JsonObject {
                ["prompt_id"] = job.Id, ["node_id"] = error?.NodeId, ["node_type"] = error?.NodeType,
                ["message"] = e.Message, ["exception"] = error == null ? e.GetType().Name : "ValueError" });
        }
        // ComfyUI's history status also carries a messages list, which this stub leaves out.
        lock (history) history[job.Id] = new JsonObject { ["prompt"] = Item(job), ["outputs"] = outputs,
            ["status"] = new JsonObject { ["status_str"] = ok ? "success" : "error", ["completed"] = ok } };
        lock (pending) running = null;
        // On success this final executing message is all that is sent; ComfyUI also sends
        // execution_start, per-node executing and executed messages, and progress.
        await Send(job.ClientId, "executing", new JsonObject { ["node"] = null, ["prompt_id"] = job.Id });
    }
});

app.Map("/ws", async (HttpContext ctx) => {
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    var sid = ctx.Request.Query["clientId"].FirstOrDefault() is { Length: > 0 } id ? id : Guid.NewGuid().ToString("N");
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    await gate.WaitAsync();
    try {
        sockets[sid] = ws;
        if (unsent.Remove(sid, out var list)) foreach (var text in list) await SendText(ws, text);
        // Status goes out only on connect here; ComfyUI also broadcasts it whenever the queue
        // changes.
        var status = new JsonObject { ["exec_info"] = new JsonObject { ["queue_remaining"] = QueueRemaining() } };
        await SendText(ws, new JsonObject { ["type"] = "status", ["data"] = new JsonObject { ["status"] = status, ["sid"] = sid } }.ToJsonString());
    }
    finally { gate.Release(); }
    var buffer = new byte[1024];
    try {
        while ((await ws.ReceiveAsync(buffer, ctx.RequestAborted)).MessageType != WebSocketMessageType.Close) { }
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
    }
    catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    await gate.WaitAsync();
    try { if (sockets.TryGetValue(sid, out var current) && current == ws) sockets.Remove(sid); }
    finally { gate.Release(); }
});

app.MapPost("/prompt", async (HttpRequest req) => {
    var body = await ReadJson(req);
    // Only a missing prompt object is rejected; ComfyUI also validates each node and fills
    // node_errors, which stays empty here.
    if (body?["prompt"] is not JsonObject prompt)
        return Results.Json(new { error = new { type = "invalid_prompt", message = "No prompt object in the request" }, node_errors = new { } }, statusCode: 400);
    Job job;
    lock (pending) pending.Add(job = new Job(number++, Guid.NewGuid().ToString(), prompt, Str(body["client_id"])));
    queue.Writer.TryWrite(job);
    return Results.Json(new { prompt_id = job.Id, number = job.Number, node_errors = new { } });
});

app.MapGet("/queue", () => {
    lock (pending) return Results.Text(new JsonObject {
        ["queue_running"] = new JsonArray(running == null ? [] : [Item(running)]),
        ["queue_pending"] = new JsonArray(pending.Select(j => (JsonNode?)Item(j)).ToArray()) }.ToJsonString(), "application/json");
});

app.MapPost("/queue", async (HttpRequest req) => {
    var body = await ReadJson(req);
    var delete = (body?["delete"] as JsonArray)?.Select(Str).ToHashSet() ?? [];
    lock (pending) pending.RemoveAll(j => body?["clear"] is JsonValue c && c.GetValueKind() == JsonValueKind.True || delete.Contains(j.Id));
    return Results.Ok();
});

app.MapGet("/history", () => { lock (history) return Results.Text(new JsonObject(history.Select(e => KeyValuePair.Create(e.Key, (JsonNode?)e.Value.DeepClone()))).ToJsonString(), "application/json"); });

app.MapGet("/history/{id}", (string id) => {
    lock (history) return Results.Text((history.TryGetValue(id, out var e) ? new JsonObject { [id] = e.DeepClone() } : new JsonObject()).ToJsonString(), "application/json");
});

app.MapPost("/history", async (HttpRequest req) => {
    var body = await ReadJson(req);
    lock (history) {
        if (body?["clear"] is JsonValue c && c.GetValueKind() == JsonValueKind.True) history.Clear();
        foreach (var id in body?["delete"] as JsonArray ?? []) history.Remove(Str(id) ?? "");
    }
    return Results.Ok();
});

// Query parameters other than these three, such as ComfyUI's preview and channel, are ignored.
app.MapGet("/view", (string? filename, string? subfolder, string? type) => {
    type = string.IsNullOrEmpty(type) ? "output" : type;
    if (type is not ("input" or "output" or "temp") || string.IsNullOrEmpty(filename)) return Results.BadRequest();
    var dir = Safe(Path.Combine(root, type), subfolder ?? "");
    var file = dir == null ? null : Safe(dir, filename);
    if (file == null || !File.Exists(file)) return Results.NotFound();
    return Results.File(file, new FileExtensionContentTypeProvider().TryGetContentType(file, out var ct) ? ct : "application/octet-stream");
});

app.MapPost("/upload/image", async (HttpRequest req) => {
    var form = await req.ReadFormAsync();
    var type = form["type"].FirstOrDefault() is { Length: > 0 } t ? t : "input";
    var sub = form["subfolder"].FirstOrDefault() ?? "";
    var dir = type is "input" or "output" or "temp" ? Safe(Path.Combine(root, type), sub) : null;
    var original = Path.GetFileName(form.Files["image"]?.FileName ?? "");
    if (form.Files["image"] is not { } image || dir == null || original.Length == 0) return Results.BadRequest();
    Directory.CreateDirectory(dir);
    var name = original;
    for (var i = 1; form["overwrite"] != "true" && File.Exists(Path.Combine(dir, name)); i++)
        name = $"{Path.GetFileNameWithoutExtension(original)} ({i}){Path.GetExtension(original)}";
    await using (var file = File.Create(Path.Combine(dir, name))) await image.CopyToAsync(file);
    return Results.Json(new { name, subfolder = sub, type });
});

app.MapGet("/system_stats", () => {
    var memory = GC.GetGCMemoryInfo();
    long total = memory.TotalAvailableMemoryBytes, free = total - memory.MemoryLoadBytes;
    // comfyui_version is a fixed word, and the memory figures come from the .NET GC, with RAM
    // reported again as the VRAM of a cpu device.
    return Results.Json(new {
        system = new { os = OperatingSystem.IsWindows() ? "nt" : "posix", comfyui_version = "stand-in", ram_total = total, ram_free = free, argv = args },
        devices = new[] { new { name = "cpu", type = "cpu", index = (int?)null, vram_total = total, vram_free = free } } });
});

app.MapGet("/object_info", () => {
    var uploaded = new JsonArray(Directory.GetFiles(Path.Combine(root, "input")).Select(f => (JsonNode?)Path.GetFileName(f)).ToArray());
    // Only four node classes are described, far fewer than a ComfyUI server lists.
    var info = JsonNode.Parse("""
        {"EmptyLatentImage": {"input": {"required": {"width": ["INT", {"default": 512, "min": 16, "max": 4096}],
            "height": ["INT", {"default": 512, "min": 16, "max": 4096}], "batch_size": ["INT", {"default": 1, "min": 1, "max": 16}]}},
            "output": ["LATENT"], "output_node": false, "name": "EmptyLatentImage", "category": "latent"},
         "LoadImage": {"input": {"required": {"image": []}}, "output": ["IMAGE", "MASK"], "output_node": false, "name": "LoadImage", "category": "image"},
         "SaveImage": {"input": {"required": {"images": ["IMAGE"], "filename_prefix": ["STRING", {"default": "ComfyUI"}]}},
            "output": [], "output_node": true, "name": "SaveImage", "category": "image"},
         "PreviewImage": {"input": {"required": {"images": ["IMAGE"]}}, "output": [], "output_node": true, "name": "PreviewImage", "category": "image"}}
        """)!;
    info["LoadImage"]!["input"]!["required"]!["image"] = new JsonArray(uploaded);
    return Results.Text(info.ToJsonString(), "application/json");
});

// The flag is read only before each image is drawn; ComfyUI checks it while a node is executing.
app.MapPost("/interrupt", () => { interrupted = true; return Results.Ok(); });

Console.WriteLine($"ComfyUI stand-in on http://127.0.0.1:{port}, files in {root}");
app.Run();

static async Task SendText(WebSocket ws, string text) {
    try { await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default); }
    catch (WebSocketException) { }
}

static async Task<JsonNode?> ReadJson(HttpRequest req) {
    try { return await JsonNode.ParseAsync(req.Body); }
    catch (JsonException) { return null; }
}

static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
static int? Int(JsonNode? n) => n is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;
static string? ClassOf(JsonNode? n) => n is JsonObject o ? Str(o["class_type"]) : null;
static bool IsOutput(JsonNode? n) => ClassOf(n) is "SaveImage" or "PreviewImage";

static string? Safe(string dir, string relative) {
    var full = Path.GetFullPath(Path.Combine(dir, relative));
    return full == dir || full.StartsWith(dir + Path.DirectorySeparatorChar) ? full : null;
}

static byte[] Draw(byte[] seed, int w, int h, int index) {
    double fx = 1 + seed[6] % 6, fy = 1 + seed[7] % 6, phase = seed[8] / 40.0 + index * 0.9;
    var stride = w * 3 + 1; // each row starts with PNG filter byte 0
    var raw = new byte[h * stride];
    for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++) {
            double nx = (double)x / w, ny = (double)y / h;
            var v = (seed[9] % 3) switch {
                0 => Math.Sin((nx * fx + ny * fy) * 2 * Math.PI + phase),
                1 => Math.Sin(Math.Sqrt((nx - .5) * (nx - .5) + (ny - .5) * (ny - .5)) * fx * 12 + phase),
                _ => Math.Sin(nx * fx * 2 * Math.PI + phase) * Math.Sin(ny * fy * 2 * Math.PI + phase),
            };
            for (var c = 0; c < 3; c++) raw[y * stride + 1 + x * 3 + c] = (byte)(seed[c] + (seed[3 + c] - seed[c]) * (v + 1) / 2);
        }
    return PngEncoder.Encode(raw, w, h);
}

record Job(int Number, string Id, JsonObject Prompt, string? ClientId);

class WorkflowError(string message, string? nodeId, string? nodeType) : Exception(message) {
    public string? NodeId => nodeId;
    public string? NodeType => nodeType;
    public bool Interrupt { get; init; }
}
