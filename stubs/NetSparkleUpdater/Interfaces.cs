// Stand-in for NetSparkleUpdater's ILogger and IUIFactory: where the updater logs and shows results.
namespace NetSparkleUpdater.Interfaces;

public interface ILogger
{
    void PrintMessage(string message, params object[] arguments);
}

public interface IUIFactory
{
    /// <summary>Up to date, a newer version, or the appcast could not be read (info.Status).</summary>
    void ShowUpdateCheckResult(UpdateInfo info);
}
