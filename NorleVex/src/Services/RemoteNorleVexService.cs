using System.Collections.Generic;
using System.Threading.Tasks;
using NorleVex.Models;

namespace NorleVex.Services;

/// <summary>
/// Renders through the RemoteNorleVex URLs (used while RouterAI is off): prompt, input and media
/// type only; the API chooses model and options.
/// </summary>
public class RemoteNorleVexService : INorleVexService
{
    private readonly AppConfig _config;
    private readonly NorleVexApiClient _api = new();

    public RemoteNorleVexService(AppConfig config)
    {
        _config = config;
    }

    public void SetApiKey(string? apiKey) => _api.SetApiKey(apiKey);

    public async Task<List<string>> GetPromptResultAsync(string prompt, string? inputImagePath, string outputDir, MediaType mediaType)
    {
        var request = new NorleVexApiWire.QueueRequest
        {
            Prompt = prompt,
            MediaType = NorleVexApiClient.MediaName(mediaType),
            InputFile = await NorleVexApiClient.ReadFileAsync(inputImagePath),
        };
        return await _api.RunAsync(_config.RemoteNorleVex.QueuePromptUrl, _config.RemoteNorleVex.StatusUrlTemplate, request, outputDir);
    }

    // The settings name one transcription endpoint, under RouterAiNorleVex; both services use it.
    public Task<string> TranscribeAudioAsync(byte[] data, string format, string language) =>
        _api.TranscribeAsync(_config.RouterAiNorleVex.TranscribeUrl, data, format, language);
}
