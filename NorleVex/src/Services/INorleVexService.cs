namespace NorleVex.Services;

public interface INorleVexService
{
    /// <summary>
    /// Returns the local paths of the results downloaded into outputDir.
    /// </summary>
    Task<List<string>> GetPromptResultAsync(string prompt, string? inputImagePath, string outputDir, MediaType mediaType);

    Task<string> TranscribeAudioAsync(byte[] data, string format, string language);
}
