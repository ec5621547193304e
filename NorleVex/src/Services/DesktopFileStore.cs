/*
 * Handles desktop file operations directly on local file system paths. Inputs are copied into a
 * project's input directory under the prompt id, outputs go to its output directory, and video
 * thumbnails are PNGs placed beside the video. Most queries return an empty string or false for a
 * missing file instead of throwing.
 */
namespace NorleVex.Services;

using Avalonia.Platform.Storage;

public class DesktopFileStore : IFileStore
{
    public bool Exists(string uri)
    {
        return !string.IsNullOrEmpty(uri) && File.Exists(uri);
    }

    public void Delete(string uri)
    {
        if (string.IsNullOrEmpty(uri) || !File.Exists(uri))
            return;
        // Failures from File.Delete are swallowed, so callers get no error.
        try { File.Delete(uri); } catch (Exception) { }
    }

    public string GetSize(string uri)
    {
        if (!Exists(uri)) return string.Empty;
        // The size is the raw byte count as a decimal string, such as "2048", not a formatted
        // size.
        return new FileInfo(uri).Length.ToString();
    }

    public string GetImageDimensions(string uri)
    {
        if (!Exists(uri)) return string.Empty;
        try
        {
            using var fs = File.OpenRead(uri);
            // The whole image is decoded to read its size. Values are truncated to whole pixels,
            // and any decode failure yields an empty string.
            using var bmp = new Avalonia.Media.Imaging.Bitmap(fs);
            return $"{(int)bmp.Size.Width} x {(int)bmp.Size.Height}";
        }
        catch { return string.Empty; }
    }

    public string GetFileName(string uri)
    {
        if (string.IsNullOrEmpty(uri)) return string.Empty;
        return Path.GetFileName(uri);
    }

    public bool IsVideoFile(string uri)
    {
        if (string.IsNullOrEmpty(uri)) return false;
        var ext = Path.GetExtension(uri).ToLowerInvariant();
        return ext is ".mp4" or ".webm" or ".avi" or ".mov" or ".mkv" or ".wmv";
    }

    public string? StageInputImage(string sourceUri, string projectId, string promptId)
    {
        if (string.IsNullOrEmpty(sourceUri) || !File.Exists(sourceUri)) return null;
        try
        {
            var ext = Path.GetExtension(sourceUri);
            var inputDir = ProjectStoragePaths.GetProjectDirectory(projectId, "input");
            Directory.CreateDirectory(inputDir);
            // Because the file is named by prompt id and copied with overwrite, restaging the same
            // prompt replaces the earlier copy. Copy or directory errors surface as
            // RenderException ERR-1009.
            var destFileName = promptId + ext;
            var destPath = Path.Combine(inputDir, destFileName);
            File.Copy(sourceUri, destPath, overwrite: true);
            return destPath;
        }
        catch (Exception ex) { throw new RenderException("ERR-1009", "Failed to prepare the input image.", ex); }
    }

    public string GetOutputDirectory(string projectId)
    {
        var output = ProjectStoragePaths.GetProjectDirectory(projectId, "output");
        if (!Directory.Exists(output)) Directory.CreateDirectory(output);
        return output;
    }

    public string GetPersistableUri(string uri) => uri ?? string.Empty;

    public Task<bool> ExtractVideoThumbnailAsync(string videoUri, string thumbnailUri, int width = 320, int timeoutMs = 5000)
    {
        return VideoThumbnailService.ExtractFirstFrameAsync(videoUri, thumbnailUri, width, timeoutMs);
    }

    public string GetVideoThumbnailPath(string videoUri, string promptId)
    {
        // With no video path, the thumbnail goes into a fixed project directory instead of beside
        // the video.
        var dir = string.IsNullOrEmpty(videoUri) ? ProjectStoragePaths.GetProjectDirectory("thumbnails", "output") : Path.GetDirectoryName(videoUri)!;
        return Path.Combine(dir, promptId + "_thumb.png");
    }

    public async Task<string?> StageInputImageFromPickerAsync(IStorageFile file, string projectId, string promptId)
    {
        // Only picked files that expose a local path are staged; otherwise null is returned.
        // Nothing is awaited, so the task completes synchronously.
        var srcPath = file.Path?.LocalPath;
        return string.IsNullOrEmpty(srcPath) ? null : StageInputImage(srcPath, projectId, promptId);
    }
}
