/*
 * Forwards each IAppLogger call unchanged to the static AppLogger, so shared code can log through
 * the platform interface on desktop.
 */
namespace NorleVex.Services;

public class DesktopLogger : IAppLogger
{
    public void Error(string errorCode, string message, Exception? exception = null)
    {
        AppLogger.Error(errorCode, message, exception);
    }

    public void Warn(string message) => AppLogger.Warn(message);
    public void Info(string message) => AppLogger.Info(message);
    public void Debug(string message) => AppLogger.Debug(message);
}
