/*
 * Keeps the user's chosen models, aspect ratios and video options as mutable fields set through
 * the Set methods. They are read only when a request is built, so a setter affects requests
 * started after it. Both render paths fill a queue request, read the input file and hand the
 * request to the API client. New renders use the queue URL and edits the edit URL, both with the
 * shared status template; transcription goes straight to the client.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NorleVex.Models;

namespace NorleVex.Services;

/// <summary>
/// Renders and edits through the RouterAiNorleVex URLs with the chosen models and options.
/// Unset options go as null/0 and the API applies its defaults.
/// </summary>
public class RouterAiNorleVexService : INorleVexService
{
    private readonly AppConfig _config;
    private readonly NorleVexApiClient _api = new();
    private string? _imageModel;
    private string? _imageAspectRatio;
    private string? _videoModel;
    private string? _videoAspectRatio;
    /// <summary>
    /// Stays 0 until SetVideoOptions runs; image renders send 0 regardless of it.
    /// </summary>
    private int _videoSeconds;
    private string? _videoResolution;

    public RouterAiNorleVexService(AppConfig config)
    {
        _config = config;
    }

    public void SetApiKey(string? apiKey) => _api.SetApiKey(apiKey);

    public void SetImageModel(string? modelId) => _imageModel = modelId;

    public void SetVideoModel(string? modelId) => _videoModel = modelId;

    public void SetImageAspectRatio(string? ratio) => _imageAspectRatio = ratio;

    public void SetVideoAspectRatio(string? ratio) => _videoAspectRatio = ratio;

    public void SetVideoOptions(int seconds, string? resolution)
    {
        _videoSeconds = seconds;
        _videoResolution = resolution;
    }

    public async Task<List<string>> GetPromptResultAsync(string prompt, string? inputImagePath, string outputDir, MediaType mediaType)
    {
        // Every media type other than Video takes the image model and image ratio.
        var isVideo = mediaType == MediaType.Video;
        var request = new NorleVexApiWire.QueueRequest
        {
            Prompt = prompt,
            MediaType = NorleVexApiClient.MediaName(mediaType),
            Model = isVideo ? _videoModel : _imageModel,
            // No ratio selected: the configured default.
            AspectRatio = isVideo
                ? OrDefault(_videoAspectRatio, _config.RouterAiNorleVex.VideoAspectRatio)
                : OrDefault(_imageAspectRatio, _config.RouterAiNorleVex.ImageAspectRatio),
            DurationSeconds = isVideo ? _videoSeconds : 0,
            Resolution = isVideo ? _videoResolution : null,
            InputFile = await NorleVexApiClient.ReadFileAsync(inputImagePath),
        };
        return await _api.RunAsync(_config.RouterAiNorleVex.QueuePromptUrl, _config.RouterAiNorleVex.StatusUrlTemplate, request, outputDir);
    }

    /// <summary>The source goes with the request; the result keeps its kind and, for a video, its length.</summary>
    public async Task<List<string>> GetEditPromptResultAsync(string prompt, string sourcePath, string outputDir, MediaType mediaType,
        string? modelId, string? rootPromptId, int sourceDurationSeconds)
    {
        // Unlike a new render, an edit takes its model per call and leaves aspect ratio and
        // resolution null. A missing source throws ERR-1009 while the request is being built,
        // before RunAsync is reached.
        var request = new NorleVexApiWire.QueueRequest
        {
            Prompt = prompt,
            MediaType = NorleVexApiClient.MediaName(mediaType),
            Model = modelId,
            DurationSeconds = sourceDurationSeconds,
            InputFile = await NorleVexApiClient.ReadFileAsync(sourcePath)
                        ?? throw new RenderException("ERR-1009", "The edit has no source file."),
            RootPromptId = rootPromptId,
        };
        // Only the queue URL differs from a new render; status polling uses the same template.
        return await _api.RunAsync(_config.RouterAiNorleVex.EditQueuePromptUrl, _config.RouterAiNorleVex.StatusUrlTemplate, request, outputDir);
    }

    /// <summary>
    /// A null, empty or whitespace-only value, e.g. " ", falls back to the configured ratio; any
    /// other text is sent as is.
    /// </summary>
    private static string OrDefault(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

    public Task<string> TranscribeAudioAsync(byte[] data, string format, string language) =>
        _api.TranscribeAsync(_config.RouterAiNorleVex.TranscribeUrl, data, format, language);
}
