namespace NorleVex.Services;

/// <summary>
/// Only Error takes a code and an exception; the other levels take a message alone.
/// </summary>
public interface IAppLogger
{
    void Error(string errorCode, string message, Exception? exception = null);
    void Warn(string message);
    void Info(string message);
    void Debug(string message);
}
