using System.Threading.Tasks;

namespace NorleVex.Services;

/// <summary>
/// What AutoUpdateService runs instead of NetSparkle when a backend is given (tests).
/// </summary>
internal interface IUpdateBackend
{
    Task InitializeAsync();

    Task<UpdateCheckOutcome> CheckForUpdatesAsync(bool silent);

    void Stop();
}

internal enum UpdateCheckOutcome
{
    UpToDate,
    UpdateAvailable,
    Failed,
}
