/*
 * Shared constants for the NorleVex HTTP protocol: its version number, the three v1 request paths
 * and two header names.
 */
namespace NorleVex.Contracts;

public static class NorleVexProtocol
{
    public const int Version = 1;

    public const string HealthPath = "/v1/health";
    public const string ScreenshotPath = "/v1/screenshot";
    public const string SessionPath = "/v1/session";

    public const string TokenHeader = "X-NorleVex-Token";
    public const string AuthorizationHeader = "Authorization";
}
