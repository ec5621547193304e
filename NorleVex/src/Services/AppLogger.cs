/*
 * Writes timestamped log entries at four levels to the trace output and to a daily log file.
 * Error, Warn, Info and Debug each format one entry and hand it to Write. Write sends it to Trace,
 * then appends it to the file under a shared lock. Errors from the file write are swallowed, so a
 * logging call does not throw because the disk is unavailable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace NorleVex.Services;

public static class AppLogger
{
    /// <summary>
    /// Serializes file appends so entries from different threads do not interleave; the lazy path
    /// resolution inside Write also runs under it.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Stays null until the path is computed successfully. If directory creation throws, the ??=
    /// below assigns nothing, and the next write tries again.
    /// </summary>
    private static string? _logFilePath;

    /// <summary>
    /// The path is fixed on first use, so a process still running past midnight keeps writing to
    /// the first day's norlevex-yyyyMMdd.log.
    /// </summary>
    public static string LogFilePath => _logFilePath ??= Path.Combine(ResolveLogDirectory(), $"norlevex-{DateTime.Now:yyyyMMdd}.log");

    /// <summary>
    /// Prefers the roaming application-data folder, with NorleVex/logs under it. If that folder is
    /// blank or cannot be created, it falls back to the same subfolder under the temp path. A
    /// failure there propagates to the caller.
    /// </summary>
    private static string ResolveLogDirectory()
    {
        var applicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (!string.IsNullOrWhiteSpace(applicationData))
        {
            try
            {
                var preferredDirectory = Path.Combine(applicationData, "NorleVex", "logs");
                Directory.CreateDirectory(preferredDirectory);
                return preferredDirectory;
            }
            catch
            {
            }
        }

        var fallbackDirectory = Path.Combine(Path.GetTempPath(), "NorleVex", "logs");
        Directory.CreateDirectory(fallbackDirectory);
        return fallbackDirectory;
    }

    /// <summary>
    /// Produces "[yyyy-MM-dd HH:mm:ss.fff] [ERROR] CODE: message", with the code part omitted when
    /// errorCode is null or blank. It is followed by the exception's full ToString text, including
    /// the stack, on the next lines.
    /// </summary>
    public static void Error(string? errorCode, string message, Exception? exception = null)
    {
        var builder = new StringBuilder();
        builder.Append('[').Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("] [ERROR] ");

        if (!string.IsNullOrWhiteSpace(errorCode))
        {
            builder.Append(errorCode).Append(": ");
        }

        builder.AppendLine(message);

        if (exception is not null)
        {
            builder.AppendLine(exception.ToString());
        }

        Write(builder.ToString());
    }

    /// <summary>
    /// Записывает предупреждение без стека исключения.
    /// </summary>
    public static void Warn(string message)
    {
        var builder = new StringBuilder();
        builder.Append('[').Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("] [WARN] ");
        builder.AppendLine(message);
        Write(builder.ToString());
    }

    /// <summary>
    /// Записывает информационное сообщение о ходе работы программы.
    /// </summary>
    public static void Info(string message)
    {
        var builder = new StringBuilder();
        builder.Append('[').Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("] [INFO] ");
        builder.AppendLine(message);
        Write(builder.ToString());
    }

    /// <summary>
    /// Записывает отладочное сообщение.
    /// </summary>
    public static void Debug(string message)
    {
        var builder = new StringBuilder();
        builder.Append('[').Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("] [DEBUG] ");
        builder.AppendLine(message);
        Write(builder.ToString());
    }

    private static void Write(string entry)
    {
        // Trace output is written before the file attempt, so an entry still reaches attached
        // listeners when the file cannot be written.
        System.Diagnostics.Trace.WriteLine(entry);

        try
        {
            lock (SyncRoot)
            {
                File.AppendAllText(LogFilePath, entry);
            }
        }
        catch
        {
        }
    }
}
