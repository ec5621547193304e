using System;
using System.Collections.Generic;
using System.Globalization;

namespace NorleVex.Contracts;

/// <summary>
/// Represents the NorleVex launch URI:
/// norlevex://renga?endpoint=http://127.0.0.1:60000&amp;token=secret&amp;sessionId=abc
/// </summary>
public sealed record NorleVexSession(
    Uri ScreenshotEndpoint,
    string Token,
    string SessionId,
    int ParentProcessId,
    long RengaWindowHandle)
{
    /// <summary>
    /// TryParse compares these against the URI scheme and host without regard to case.
    /// </summary>
    public const string UriScheme = "norlevex";
    public const string UriHost = "renga";

    /// <summary>
    /// Each value is escaped with EscapeDataString, so an '&amp;' or '=' inside the endpoint or
    /// token cannot split the query. The numbers use invariant culture to match the invariant
    /// parsing in ParseInt and ParseLong, so ParentProcessId 1234 is written as parentPid=1234.
    /// </summary>
    public string ToUriString()
    {
        string query = string.Join("&", new[]
        {
            "endpoint=" + Uri.EscapeDataString(ScreenshotEndpoint.ToString()),
            "token=" + Uri.EscapeDataString(Token),
            "sessionId=" + Uri.EscapeDataString(SessionId),
            "parentPid=" + ParentProcessId.ToString(CultureInfo.InvariantCulture),
            "rengaHwnd=" + RengaWindowHandle.ToString(CultureInfo.InvariantCulture)
        });

        return $"{UriScheme}://{UriHost}?{query}";
    }

    /// <summary>
    /// Checks run in this order: blank input, scheme and host, endpoint, loopback, then token. The
    /// first check that fails sets error and returns false with session null. On success, error
    /// stays null.
    /// </summary>
    public static bool TryParse(string value, out NorleVexSession? session, out string? error)
    {
        session = null;
        error = null;

        if (string.IsNullOrWhiteSpace(value))
        {
            error = "The session URI is empty.";
            return false;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
            !string.Equals(uri.Scheme, UriScheme, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, UriHost, StringComparison.OrdinalIgnoreCase))
        {
            error = "The session URI must use the norlevex://renga scheme.";
            return false;
        }

        // Keys are looked up case-insensitively, and a key repeated in the query keeps its last
        // value.
        Dictionary<string, string> query = ParseQuery(uri.Query);

        if (!query.TryGetValue("endpoint", out string? endpointValue) ||
            !Uri.TryCreate(endpointValue, UriKind.Absolute, out Uri? endpointUri))
        {
            error = "The session URI does not contain a valid screenshot endpoint.";
            return false;
        }

        // Limits the screenshot endpoint to the local machine; any other host fails even if the
        // URI is well formed.
        if (!endpointUri.IsLoopback)
        {
            error = "The screenshot endpoint must be a loopback address.";
            return false;
        }

        if (!query.TryGetValue("token", out string? token) || string.IsNullOrWhiteSpace(token))
        {
            error = "The session URI does not contain a token.";
            return false;
        }

        // These keys are optional, so a missing one leaves its variable null.
        query.TryGetValue("sessionId", out string? sessionId);
        query.TryGetValue("parentPid", out string? parentPidText);
        query.TryGetValue("rengaHwnd", out string? hwndText);

        session = new NorleVexSession(
            endpointUri,
            token,
            string.IsNullOrWhiteSpace(sessionId) ? "unknown" : sessionId,
            ParseInt(parentPidText),
            ParseLong(hwndText));

        return true;
    }

    public static bool TryParseArguments(string[] args, out NorleVexSession? session, out string? error)
    {
        session = null;
        error = null;

        // The URI form is recognised only as the first argument; otherwise the flags below are
        // read.
        if (args is { Length: > 0 } &&
            args[0].StartsWith("norlevex://", StringComparison.OrdinalIgnoreCase))
        {
            return TryParse(args[0], out session, out error);
        }

        string? endpoint = null;
        string? token = null;
        string? sessionId = null;
        string? parentPidText = null;
        string? hwndText = null;

        for (int i = 0; i < args.Length; i++)
        {
            string current = args[i];
            // Each known flag takes the following argument as its value and skips over it, even if
            // that argument is another flag. For example, "--token --session-id x" sets token to
            // "--session-id" and ignores "x". A flag in last position gets null. Unknown arguments
            // are ignored, and a repeated flag keeps its last value.
            string? next = i + 1 < args.Length ? args[i + 1] : null;

            switch (current.ToLowerInvariant())
            {
                case "--renga-endpoint":
                    endpoint = next; i++;
                    break;
                case "--token":
                    token = next; i++;
                    break;
                case "--session-id":
                    sessionId = next; i++;
                    break;
                case "--parent-pid":
                    parentPidText = next; i++;
                    break;
                case "--renga-hwnd":
                    hwndText = next; i++;
                    break;
            }
        }

        // A null endpoint, meaning no --renga-endpoint flag was given, also fails here.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? endpointUri))
        {
            error = "The --renga-endpoint argument is missing or invalid.";
            return false;
        }

        if (!endpointUri.IsLoopback)
        {
            error = "The screenshot endpoint must be a loopback address.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            error = "The --token argument is missing.";
            return false;
        }

        session = new NorleVexSession(
            endpointUri,
            token,
            string.IsNullOrWhiteSpace(sessionId) ? "unknown" : sessionId,
            ParseInt(parentPidText),
            ParseLong(hwndText));

        return true;
    }

    /// <summary>
    /// Splits on '&amp;', drops empty pieces and splits each piece at its first '=' only. A piece
    /// with no '=' maps to an empty value. Keys and values are unescaped after splitting, so an
    /// escaped '&amp;' stays inside its value. For example, "?a=1&amp;b&amp;c=x=y" gives a→"1",
    /// b→"" and c→"x=y".
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        Dictionary<string, string> result =
            new(StringComparer.OrdinalIgnoreCase);

        foreach (string pair in query.TrimStart('?')
                                     .Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int separator = pair.IndexOf('=');
            string key = separator < 0 ? pair : pair[..separator];
            string value = separator < 0 ? string.Empty : pair[(separator + 1)..];

            result[Uri.UnescapeDataString(key)] = Uri.UnescapeDataString(value);
        }

        return result;
    }

    /// <summary>
    /// Null, blank, non-numeric or out-of-range text yields 0, while NumberStyles.Integer accepts a
    /// sign and surrounding spaces, so " -5 " gives -5.
    /// </summary>
    private static int ParseInt(string? value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? parsed
            : 0;

    /// <summary>
    /// Same rules as ParseInt, but in 64 bits so a window handle wider than int still fits.
    /// </summary>
    private static long ParseLong(string? value) =>
        long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed)
            ? parsed
            : 0L;
}
