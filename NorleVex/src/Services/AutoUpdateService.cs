/*
 * Runs automatic update checks, either through an injected backend or through a NetSparkle updater
 * built on the Avalonia UI thread. InitializeAsync creates the updater at most once at a time
 * under a lock and hands out the in-flight task to concurrent callers. A failed initialization
 * leaves the service uninitialized, so a later call retries it. CheckForUpdatesAsync first awaits
 * initialization, then runs a quiet or user-requested check. When the process runs inside a host
 * application, installing an update shows a notice and asks the host's main window to close.
 * Dispose sets the disposed flag under the same lock that initialization uses to publish the
 * updater, so a late initialization disposes its own updater instead of keeping it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;
using NetSparkleUpdater.UI.Avalonia;
using NetSparkleUpdater.UI.Avalonia.ViewModels;

namespace NorleVex.Services;

public sealed class AutoUpdateService : IDisposable
{
    /// <summary>
    /// When set, every initialize, check and stop call goes to this backend, and the NetSparkle
    /// path is never built.
    /// </summary>
    private readonly IUpdateBackend? _backend;
    private SparkleUpdater? _sparkle;
    /// <summary>
    /// The most recent initialization task. It is returned to callers while it is still running.
    /// </summary>
    private Task? _initializeTask;
    /// <summary>
    /// Set only after the backend's InitializeAsync completes without throwing.
    /// </summary>
    private bool _backendInitialized;
    private bool _disposed;
    /// <summary>
    /// Guards _disposed, _initializeTask and the publication of _sparkle.
    /// </summary>
    private readonly object _gate = new();

    public AutoUpdateService()
    {
    }

    internal AutoUpdateService(IUpdateBackend backend)
    {
        _backend = backend;
    }

    public bool IsInitialized => _sparkle is not null || _backendInitialized;

    /// <summary>
    /// Set only on the backend path. It stays null until the first backend check, and becomes
    /// Failed when that check throws.
    /// </summary>
    internal UpdateCheckOutcome? LastCheckOutcome { get; private set; }

    /// <summary>
    /// Returns an already completed task after disposal or after success. A completed but failed
    /// run leaves neither _sparkle nor _backendInitialized set, so the next call starts a fresh
    /// attempt.
    /// </summary>
    public Task InitializeAsync()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return Task.CompletedTask;
            }

            if (_backend is not null)
            {
                if (_initializeTask is not null && !_initializeTask.IsCompleted)
                {
                    return _initializeTask;
                }

                if (_backendInitialized)
                {
                    return Task.CompletedTask;
                }

                _initializeTask = InitializeBackendAsync();
                return _initializeTask;
            }

            if (_initializeTask is not null && !_initializeTask.IsCompleted)
            {
                return _initializeTask;
            }

            if (_sparkle is not null)
            {
                return Task.CompletedTask;
            }

            _initializeTask = InitializeCoreAsync();
            return _initializeTask;
        }
    }

    private async Task InitializeBackendAsync()
    {
        try
        {
            if (_disposed)
            {
                return;
            }

            // ConfigureAwait(false) lets the rest of this method resume off the UI thread. Nothing
            // after it touches UI objects.
            await _backend!.InitializeAsync().ConfigureAwait(false);
            _backendInitialized = true;
            AppLogger.Info($"AUTO_UPDATE_INITIALIZED: Служба автообновления запущена (версия {GetCurrentVersion()}).");
        }
        catch (Exception ex)
        {
            AppLogger.Error("AUTO_UPDATE_INIT_FAILED", "Не удалось инициализировать службу автообновления.", ex);
        }
    }

    private async Task InitializeCoreAsync()
    {
        try
        {
            if (_disposed)
            {
                return;
            }

            // The updater and its UI hooks are created on the UI thread. Exceptions from inside
            // the lambda, StartLoop included, surface through this await into the catch below.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // Checked again because Dispose or another initialization may have run while this
                // callback was queued.
                if (_disposed || _sparkle is not null)
                {
                    return;
                }

                // Only downloaded update files are verified against the configured Ed25519 public
                // key.
                var securityProvider = new Ed25519Checker(
                    SecurityMode.OnlyVerifySoftwareDownloads,
                    UpdateConfig.Ed25519PublicKey,
                    "NetSparkle_Ed25519.pub");

                var referencePath = ResolveReferenceAssemblyPath();
                // When no assembly file can be located, the constructor without a reference
                // assembly path is used.
                var sparkle = referencePath is null
                    ? new SparkleUpdater(
                        UpdateConfig.AppCastUrl,
                        securityProvider)
                    : new SparkleUpdater(
                        UpdateConfig.AppCastUrl,
                        securityProvider,
                        referencePath);

                sparkle.AppCastUrl = UpdateConfig.AppCastUrl;
                sparkle.UIFactory = new NorleVexUpdateUiFactory();
                sparkle.LogWriter = new AppLoggerAdapter();

                var hostedInRenga = IsHostedInRenga();
                // Внутри Renga перезапуск после обновления отключён: перед установкой
                // пользователь получает предупреждение, а Renga закрывается после запуска установщика.
                sparkle.RelaunchAfterUpdate = !hostedInRenga;
                // The parent process is killed when the installer starts, both in the host and
                // standalone.
                sparkle.ShouldKillParentProcessWhenStartingInstaller = true;
                sparkle.RestartExecutablePath = ResolveBaseDirectory();
                if (hostedInRenga)
                {
                    // Shows the close notice before NetSparkle proceeds to exit for installation.
                    sparkle.PreparingToExitAsync += async (_, _) => await ShowRengaCloseNoticeAsync();
                    sparkle.InstallerProcessAboutToStart += (_, _) =>
                    {
                        // The close request is started without awaiting, so this handler returns
                        // immediately. The delayed close runs afterwards.
                        _ = CloseHostApplicationAfterInstallerStartsAsync();
                        return true;
                    };
                }

                // Assigned before StartLoop so that the catch can dispose it if StartLoop throws,
                // and so IsInitialized is already true. The disposed check and the assignment share
                // Dispose's lock, so a Dispose in between either sees the updater or stops this one.
                lock (_gate)
                {
                    if (_disposed)
                    {
                        sparkle.Dispose();
                        return;
                    }
                    _sparkle = sparkle;
                }
                await sparkle.StartLoop(
                    true,
                    true,
                    UpdateConfig.CheckInterval);

                AppLogger.Info(
                    $"AUTO_UPDATE_INITIALIZED: Служба автообновления NetSparkle запущена " +
                    $"(версия {GetCurrentVersion()}, работа внутри Renga: {hostedInRenga}).");
            });
        }
        catch (Exception ex)
        {
            // Clearing _sparkle makes IsInitialized false again, so a later InitializeAsync
            // rebuilds the updater.
            _sparkle?.Dispose();
            _sparkle = null;
            AppLogger.Error("AUTO_UPDATE_INIT_FAILED", "Не удалось инициализировать службу автообновления NetSparkle.", ex);
        }
    }

    /// <summary>
    /// Awaiting InitializeAsync first means a check can also retry a failed initialization. Errors
    /// from the check itself are logged, not rethrown. With silent set, NetSparkle's quiet check is
    /// used. Otherwise the user-requested check is used.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool silent = false)
    {
        await InitializeAsync();

        if (_backend is not null)
        {
            try
            {
                var outcome = await _backend.CheckForUpdatesAsync(silent).ConfigureAwait(false);
                LastCheckOutcome = outcome;
                AppLogger.Info($"AUTO_UPDATE_CHECK_RESULT: {outcome}.");
            }
            catch (Exception ex)
            {
                LastCheckOutcome = UpdateCheckOutcome.Failed;
                AppLogger.Error("AUTO_UPDATE_CHECK_FAILED", "Не удалось проверить обновления.", ex);
            }

            return;
        }

        // A local copy keeps the check working on one instance even if Dispose clears the field
        // meanwhile.
        var sparkle = _sparkle;
        if (sparkle is null)
        {
            AppLogger.Warn("AUTO_UPDATE_UNAVAILABLE: Запрошена проверка обновлений, но служба автообновления недоступна.");
            return;
        }

        try
        {
            if (silent)
            {
                await RunOnUiThreadAsync(() => sparkle.CheckForUpdatesQuietly(false));
                return;
            }

            await RunOnUiThreadAsync(() => sparkle.CheckForUpdatesAtUserRequest(false));
        }
        catch (Exception ex)
        {
            AppLogger.Error("AUTO_UPDATE_CHECK_FAILED", "Не удалось проверить обновления.", ex);
        }
    }

    /// <summary>
    /// Fire-and-forget form of a non-silent check for callers that cannot await.
    /// </summary>
    public void CheckForUpdates() => _ = CheckForUpdatesAsync();

    /// <summary>
    /// Safe to call twice; the second call returns at once. It stops the backend or the update
    /// loop, and stop failures are logged as warnings. It does not wait for an initialization in
    /// progress; that run sees _disposed and disposes its own updater.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            if (_backend is not null)
            {
                try
                {
                    _backend.Stop();
                }
                catch (Exception ex)
                {
                    AppLogger.Warn("AUTO_UPDATE_DISPOSE_FAILED: Не удалось остановить службу автообновления: " + ex.Message);
                }
            }

            var sparkle = _sparkle;
            _sparkle = null;

            try
            {
                sparkle?.StopLoop();
                sparkle?.Dispose();
            }
            catch (Exception ex)
            {
                AppLogger.Warn("AUTO_UPDATE_DISPOSE_FAILED: Не удалось остановить службу автообновления: " + ex.Message);
            }
        }
    }

    public static string GetCurrentVersion()
    {
        var assembly = typeof(AutoUpdateService).Assembly;
        var informationalVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            var separatorIndex = informationalVersion.IndexOf('+');
            return separatorIndex < 0
                ? informationalVersion
                : informationalVersion[..separatorIndex];
        }

        return assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    }

    /// <summary>
    /// Runs the action inline when already on the UI thread. Otherwise it is dispatched and awaited
    /// there.
    /// </summary>
    private static async Task RunOnUiThreadAsync(Func<Task> action)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            await action();
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(action);
    }

    private static string? ResolveReferenceAssemblyPath()
    {
        try
        {
            // Location can be empty for assemblies loaded without a file on disk, so
            // NorleVex.dll in the base directory is tried next.
            var assemblyPath = typeof(AutoUpdateService).Assembly.Location;
            if (!string.IsNullOrWhiteSpace(assemblyPath) && System.IO.File.Exists(assemblyPath))
            {
                return assemblyPath;
            }

            var dllPath = System.IO.Path.Combine(AppContext.BaseDirectory, "NorleVex.dll");
            if (System.IO.File.Exists(dllPath))
            {
                return dllPath;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Tries the directory of the loaded assembly file first, then AppContext.BaseDirectory, then
    /// the current working directory.
    /// </summary>
    private static string ResolveBaseDirectory()
    {
        try
        {
            var assemblyPath = typeof(AutoUpdateService).Assembly.Location;
            if (!string.IsNullOrWhiteSpace(assemblyPath))
            {
                var assemblyDirectory = System.IO.Path.GetDirectoryName(assemblyPath);
                if (!string.IsNullOrWhiteSpace(assemblyDirectory))
                {
                    return assemblyDirectory;
                }
            }
        }
        catch
        {
        }

        if (!string.IsNullOrWhiteSpace(AppContext.BaseDirectory))
        {
            return AppContext.BaseDirectory;
        }

        return Environment.CurrentDirectory;
    }

    /// <summary>
    /// Shows the notice modally over a visible window when one exists. Otherwise it shows the
    /// notice non-modally for 2.5 seconds and closes it. Any failure is only logged.
    /// </summary>
    private static async Task ShowRengaCloseNoticeAsync()
    {
        try
        {
            const string message =
                "Для установки обновления Renga будет закрыта. Сохраните проект, " +
                "если в нём есть несохранённые изменения. После завершения установки " +
                "запустите Renga снова.";

            var viewModel = new MessageNotificationWindowViewModel(message);
            var window = new MessageNotificationWindow(viewModel, null)
            {
                Title = "Обновление NorleVex",
            };

            var activeWindow = GetActiveWindow();
            if (activeWindow is not null && activeWindow.IsVisible)
            {
                await window.ShowDialog(activeWindow);
                return;
            }

            window.Show();
            await Task.Delay(2500);
            window.Close();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("AUTO_UPDATE_NOTICE_FAILED: Не удалось показать сообщение о закрытии Renga: " + ex.Message);
        }
    }

    private static Window? GetActiveWindow()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return null;
        }

        // Takes the first visible window in the list, not necessarily the focused one. If none is
        // visible, it falls back to MainWindow. Outside a classic desktop lifetime, it returns
        // null.
        return lifetime.Windows.FirstOrDefault(window => window.IsVisible) ?? lifetime.MainWindow;
    }

    private static async Task CloseHostApplicationAfterInstallerStartsAsync()
    {
        AppLogger.Info("AUTO_UPDATE_HOST_CLOSE_SCHEDULED: Renga будет закрыта после запуска установщика.");

        // Даём установщику время запуститься, затем отправляем Renga запрос на закрытие.
        await Task.Delay(2000).ConfigureAwait(false);

        try
        {
            using var currentProcess = Process.GetCurrentProcess();
            // A zero handle means the process has no main window to close, so the close is skipped
            // with a warning.
            if (currentProcess.MainWindowHandle == IntPtr.Zero)
            {
                AppLogger.Warn("AUTO_UPDATE_HOST_CLOSE_SKIPPED: Не удалось найти главное окно Renga, чтобы закрыть его перед установкой обновления.");
                return;
            }

            if (!currentProcess.CloseMainWindow())
            {
                AppLogger.Warn("AUTO_UPDATE_HOST_CLOSE_FAILED: Не удалось отправить Renga запрос на закрытие перед установкой обновления.");
                return;
            }

            AppLogger.Info("AUTO_UPDATE_HOST_CLOSE: Renga получила запрос на закрытие перед установкой обновления.");
        }
        catch (Exception ex)
        {
            AppLogger.Warn("AUTO_UPDATE_HOST_CLOSE_ERROR: Ошибка при закрытии Renga перед установкой обновления: " + ex.Message);
        }
    }

    private static bool IsHostedInRenga()
    {
        // Проверяем подстроку в имени процесса, а не точное имя.
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.ProcessName.Contains("Renga", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any failure reading the process name is treated as not hosted.
            return false;
        }
    }

    /// <summary>
    /// Routes NetSparkle's log output to AppLogger.Debug with a NETSPARKLE prefix. String.Format is
    /// applied only when arguments are given, so "Downloading {0}" with "x" becomes "NETSPARKLE:
    /// Downloading x". A format error falls back to the raw message.
    /// </summary>
    private sealed class AppLoggerAdapter : ILogger
    {
        public void PrintMessage(string message, params object[] arguments)
        {
            try
            {
                var formattedMessage = arguments is not null && arguments.Length > 0
                    ? string.Format(message, arguments)
                    : message;
                AppLogger.Debug($"NETSPARKLE: {formattedMessage}");
            }
            catch
            {
                AppLogger.Debug($"NETSPARKLE: {message}");
            }
        }
    }
}
