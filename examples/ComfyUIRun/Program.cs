// Runs a workflow (ComfyUI API format) against a server and saves its images:
// dotnet run --project examples/ComfyUIRun -- <server-url> <workflow.json> <output-dir>
using ComfyUI;

if (args.Length != 3) {
    Console.Error.WriteLine("usage: ComfyUIRun <server-url> <workflow.json> <output-dir>");
    return 2;
}
using var client = new ComfyUIClient(args[0]);
var status = await client.GetServerStatusAsync();
Console.WriteLine($"server {status.System?.ComfyUIVersion} on {status.System?.Os}, device {status.Devices?.FirstOrDefault()?.Name}");
var images = await client.GetResultAsync(File.ReadAllText(args[1]), timeout: TimeSpan.FromMinutes(2));
Directory.CreateDirectory(args[2]);
for (var i = 0; i < images.Count; i++) {
    var path = Path.Combine(args[2], $"{Path.GetFileNameWithoutExtension(args[1])}_{i + 1}.png");
    File.WriteAllBytes(path, images[i]);
    Console.WriteLine(path);
}
return images.Count > 0 ? 0 : 1;
