/*
 * Request and response bodies for the screenshot, health and session endpoints, plus a shared
 * error body. The health and session replies start with NorleVexProtocol.Version as their protocol
 * version.
 */
using System;

namespace NorleVex.Contracts;

public sealed class ScreenshotRequest
{
    public string OutputDirectory { get; set; } = string.Empty;

    /// <summary>
    /// If the caller sets neither dimension, the requested size is 1024 by 1024.
    /// </summary>
    public int Width { get; set; } = 1024;

    public int Height { get; set; } = 1024;
}

public sealed class ScreenshotResponse
{
    public string? Path { get; set; }

    public string? Error { get; set; }
}

public sealed class HealthResponse
{
    public string? SessionId { get; set; }

    public string Status { get; set; } = "ok";

    public int ProtocolVersion { get; set; } = NorleVexProtocol.Version;
}

public sealed class SessionResponse
{
    public string SessionId { get; set; } = string.Empty;

    public int ProtocolVersion { get; set; } = NorleVexProtocol.Version;
}

public sealed class ErrorResponse
{
    public string Error { get; set; } = string.Empty;
}
