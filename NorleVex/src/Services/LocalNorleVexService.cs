using NorleVex.Models;

namespace NorleVex.Services;

/// <summary>
/// Kept for the window's dependencies only; there is no local rendering mode.
/// </summary>
public class LocalNorleVexService
{
    public LocalNorleVexService(AppConfig config)
    {
    }
}
