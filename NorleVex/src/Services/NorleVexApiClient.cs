using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static NorleVex.Services.NorleVexApiWire;

namespace NorleVex.Services;

/// <summary>
/// Queue, status polling, download and transcription against the NorleVex web API, shared by
/// RemoteNorleVexService and RouterAiNorleVexService.
/// </summary>
internal sealed class NorleVexApiClient
{
    /// <summary>Pause between two status polls; replaceable so tests need no real waits.</summary>
    internal static TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// A client timeout surfaces as TaskCanceledException, and SendAsync reports that as ERR-1003.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(5) };

    public void SetApiKey(string? apiKey)
    {
        // A null or whitespace key removes the header, so later requests go without authorization.
        // The key is trimmed before it is used.
        _httpClient.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(apiKey)
            ? null
            : new AuthenticationHeaderValue("Bearer", apiKey.Trim());
    }

    public static string MediaName(MediaType mediaType) => mediaType == MediaType.Video ? MediaVideo : MediaImage;

    /// <summary>The file that goes with a request; null for no path, ERR-1009 when it can't be read.</summary>
    public static async Task<FilePart?> ReadFileAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        try
        {
            return new FilePart { Name = Path.GetFileName(path), Data = await File.ReadAllBytesAsync(path) };
        }
        catch (Exception ex)
        {
            throw new RenderException("ERR-1009", $"Failed to read the file '{path}' for the request.", ex);
        }
    }

    /// <summary>Queues the request, polls its status until done and downloads every output into outputDir.</summary>
    public async Task<List<string>> RunAsync(string queueUrl, string statusUrlTemplate, QueueRequest request, string outputDir)
    {
        var queued = await PostAsync<QueueResponse>(queueUrl, request, "Queue prompt");
        // The id is escaped so characters such as "/" or "?" in it cannot change the path or query
        // of the status URL.
        var statusUrl = statusUrlTemplate.Replace("{workflow_id}", Uri.EscapeDataString(queued.WorkflowId));
        AppLogger.Debug($"[Api] queued workflow {queued.WorkflowId}");

        StatusResponse status;
        // Polling has no upper bound. Only done, failed or an exception ends the loop, and any
        // other status polls again.
        while (true)
        {
            var json = await HttpTransportHelper.GetStringWithRetryAsync(_httpClient, statusUrl, "Render status", CancellationToken.None);
            status = JsonSerializer.Deserialize<StatusResponse>(json)
                     ?? throw new RenderException("ERR-1003", "Render status returned no body.");
            if (status.Status == StatusDone)
                break;
            if (status.Status == StatusFailed)
                throw new RenderException(ReasonCode(status.Reason) ?? "ERR-1008", "Render failed: " + status.Error);
            await Task.Delay(PollInterval);
        }

        Directory.CreateDirectory(outputDir);
        var paths = new List<string>();
        foreach (var output in status.Outputs)
            paths.Add(await DownloadAsync(new Uri(new Uri(statusUrl), output), outputDir));
        return paths;
    }

    public async Task<string> TranscribeAsync(string url, byte[] data, string format, string language)
    {
        var request = new TranscribeRequest { Audio = data, Format = format, Language = language };
        return (await PostAsync<TranscribeResponse>(url, request, "Transcription")).Text;
    }

    private async Task<T> PostAsync<T>(string url, object body, string operation)
    {
        using var response = await SendAsync(() => _httpClient.PostAsJsonAsync(url, body), operation);
        // A JSON null body becomes ERR-1003 instead of a null result.
        return await response.Content.ReadFromJsonAsync<T>()
               ?? throw new RenderException("ERR-1003", operation + " returned no body.");
    }

    private async Task<string> DownloadAsync(Uri url, string outputDir)
    {
        using var response = await SendAsync(() => _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead), "Result download");
        // The unescaped last URL segment becomes the file name. A fresh GUID is passed to Sanitize
        // as the fallback.
        var name = FileNameHelper.Sanitize(Uri.UnescapeDataString(url.Segments[^1]), Guid.NewGuid().ToString("N"));
        var path = Path.Combine(outputDir, name);
        // A name already in the folder belongs to another result: never overwrite it.
        if (File.Exists(path))
            path = Path.Combine(outputDir, Guid.NewGuid().ToString("N") + "_" + name);
        await using (var file = File.Create(path))
            await response.Content.CopyToAsync(file);
        return path;
    }

    /// <summary>Unreachable: ERR-1003; a refusal: the code its status and reason give.</summary>
    private static async Task<HttpResponseMessage> SendAsync(Func<Task<HttpResponseMessage>> send, string operation)
    {
        HttpResponseMessage response;
        try
        {
            // Network errors, timeouts and I/O failures are all reported as unreachable.
            response = await send();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            throw new RenderException("ERR-1003", $"{operation}: the NorleVex API can't be reached.", ex);
        }

        if (response.IsSuccessStatusCode)
            return response;

        // A failed response is disposed here. A successful one is returned, and the caller owns
        // and disposes it.
        using (response)
        {
            ErrorResponse? error = null;
            // An error body that is empty or not JSON leaves error null, so the HTTP status alone
            // decides the code.
            try { error = await response.Content.ReadFromJsonAsync<ErrorResponse>(); }
            catch (Exception) { }
            var status = (int)response.StatusCode;
            // A known reason takes priority over the status, so a 402 whose reason is
            // ReasonBalanceTooLow gives ERR-1014, not ERR-1013.
            var code = ReasonCode(error?.Reason) ?? status switch
            {
                401 or 403 => "ERR-1015",
                402 => "ERR-1013",
                _ => "ERR-1003",
            };
            throw new RenderException(code, $"{operation} returned HTTP {status}: {error?.Error}");
        }
    }

    private static string? ReasonCode(string? reason) => reason switch
    {
        ReasonNoRendersLeft => "ERR-1013",
        ReasonBalanceTooLow => "ERR-1014",
        _ => null,
    };
}
