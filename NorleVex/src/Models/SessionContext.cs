/*
 * Holds a session id and a screenshot callback built from a NorleVexSession. Create captures the
 * endpoint URL, token and one HttpClient in a closure, so every TakeScreenShot call posts to the
 * same address with the token header. A default instance has both members null, so callers check
 * TakeScreenShot before invoking it.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using NorleVex.Contracts;

namespace NorleVex.Models;

public struct SessionContext
{
    public Func<string, Task<string?>>? TakeScreenShot { get; set; }
    public string? SessionId { get; set; }

    /// <summary>
    /// TakeScreenShot asks the Renga add-in for a screenshot in the given directory and returns its
    /// path; a refused request or an answer with Error throws, so the view shows its error.
    /// </summary>
    public static SessionContext Create(NorleVexSession session)
    {
        var http = new HttpClient();
        // Trailing slashes are trimmed so the endpoint and ScreenshotPath join without a doubled
        // separator.
        var url = session.ScreenshotEndpoint.ToString().TrimEnd('/') + NorleVexProtocol.ScreenshotPath;
        return new SessionContext
        {
            SessionId = session.SessionId,
            TakeScreenShot = async outputDirectory =>
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = JsonContent.Create(new ScreenshotRequest { OutputDirectory = outputDirectory })
                };
                request.Headers.Add(NorleVexProtocol.TokenHeader, session.Token);
                using var response = await http.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    ErrorResponse? error = null;
                    // A failure body that is not valid ErrorResponse JSON is ignored, so the
                    // exception still carries the status code with an empty message part.
                    try { error = await response.Content.ReadFromJsonAsync<ErrorResponse>(); } catch { }
                    throw new HttpRequestException($"Renga refused the screenshot ({(int)response.StatusCode}): {error?.Error}");
                }

                var result = await response.Content.ReadFromJsonAsync<ScreenshotResponse>();
                // An error text or a missing path counts as failure even after a success status.
                if (!string.IsNullOrEmpty(result?.Error) || string.IsNullOrEmpty(result?.Path))
                    throw new InvalidOperationException($"Renga returned no screenshot: {result?.Error}");
                return result.Path;
            }
        };
    }
}
