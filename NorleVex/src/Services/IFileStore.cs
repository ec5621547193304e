using Avalonia.Platform.Storage;

namespace NorleVex.Services;

/// <summary>
/// Every member takes a uri string, which on desktop is a plain file path. Queries return empty or
/// false for a missing file instead of throwing.
/// </summary>
public interface IFileStore
{
    bool Exists(string uri);
    void Delete(string uri);
    string GetSize(string uri);
    string GetImageDimensions(string uri);
    string GetFileName(string uri);
    bool IsVideoFile(string uri);
    string? StageInputImage(string sourceUri, string projectId, string promptId);
    string GetOutputDirectory(string projectId);
    string GetPersistableUri(string uri);
    Task<bool> ExtractVideoThumbnailAsync(string videoUri, string thumbnailUri, int width = 320, int timeoutMs = 5000);
    string GetVideoThumbnailPath(string videoUri, string promptId);
    Task<string?> StageInputImageFromPickerAsync(IStorageFile file, string projectId, string promptId);
}
