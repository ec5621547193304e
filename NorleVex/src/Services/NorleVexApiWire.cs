using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorleVex.Services;

/// <summary>
/// The JSON of the NorleVex web API, in one place for the client services and the API stand-in
/// (stubs/NorleVexApi links this file). The key goes as "Authorization: Bearer key"; files go as base64.
/// </summary>
internal static class NorleVexApiWire
{
    public const string StatusPending = "pending";
    public const string StatusDone = "done";
    public const string StatusFailed = "failed";
    public const string ReasonNoRendersLeft = "no_renders_left";
    public const string ReasonBalanceTooLow = "balance_too_low";
    public const string MediaImage = "image";
    public const string MediaVideo = "video";

    /// <summary>Render (prompt + optional input) or edit (prompt + source + root id).</summary>
    public sealed class QueueRequest
    {
        [JsonPropertyName("prompt")] public string Prompt { get; set; } = string.Empty;
        [JsonPropertyName("media_type")] public string MediaType { get; set; } = MediaImage;
        [JsonPropertyName("model")] public string? Model { get; set; }
        [JsonPropertyName("aspect_ratio")] public string? AspectRatio { get; set; }
        // A video's length; for an edit the source's length (0: unknown).
        [JsonPropertyName("duration_seconds")] public int DurationSeconds { get; set; }
        [JsonPropertyName("resolution")] public string? Resolution { get; set; }
        [JsonPropertyName("input_file")] public FilePart? InputFile { get; set; }
        [JsonPropertyName("root_prompt_id")] public string? RootPromptId { get; set; }
    }

    public sealed class FilePart
    {
        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
        [JsonPropertyName("data")] public byte[] Data { get; set; } = [];
    }

    public sealed class QueueResponse
    {
        [JsonPropertyName("workflow_id")] public string WorkflowId { get; set; } = string.Empty;
    }

    /// <summary>Outputs are download URLs, absolute or relative to the status URL.</summary>
    public sealed class StatusResponse
    {
        [JsonPropertyName("status")] public string Status { get; set; } = StatusPending;
        [JsonPropertyName("outputs")] public List<string> Outputs { get; set; } = [];
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("reason")] public string? Reason { get; set; }
    }

    public sealed class TranscribeRequest
    {
        [JsonPropertyName("audio")] public byte[] Audio { get; set; } = [];
        [JsonPropertyName("format")] public string Format { get; set; } = string.Empty;
        [JsonPropertyName("language")] public string Language { get; set; } = string.Empty;
    }

    public sealed class TranscribeResponse
    {
        [JsonPropertyName("text")] public string Text { get; set; } = string.Empty;
    }

    /// <summary>The body of every refusal (4xx/5xx).</summary>
    public sealed class ErrorResponse
    {
        [JsonPropertyName("error")] public string Error { get; set; } = string.Empty;
        [JsonPropertyName("reason")] public string? Reason { get; set; }
    }
}
