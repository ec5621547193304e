using NorleVex.Models;

namespace NorleVex.Services;

public interface IConfigurationProvider
{
    /// <summary>
    /// The desktop provider returns the same AppConfig instance on every call, so a change to it is
    /// seen by every caller.
    /// </summary>
    AppConfig Load();
}
