// Stand-in for NetSparkleUpdater's SparkleUpdater (the library is not served here). It reads the
// appcast at AppCastUrl, compares its newest version with the reference assembly's and tells the user
// through UIFactory. It downloads and installs nothing.
using System.Reflection;
using System.Xml.Linq;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;

namespace NetSparkleUpdater;

public class SparkleUpdater : IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly string? _referenceAssembly;
    private CancellationTokenSource? _loop;

    // The verifier only checks downloads, and there are none here.
    public SparkleUpdater(string appcastUrl, Ed25519Checker signatureVerifier, string? referenceAssembly = null)
    {
        AppCastUrl = appcastUrl;
        _referenceAssembly = referenceAssembly;
    }

    public string AppCastUrl { get; set; }
    public IUIFactory? UIFactory { get; set; }
    public ILogger? LogWriter { get; set; }
    public bool RelaunchAfterUpdate { get; set; }
    public bool ShouldKillParentProcessWhenStartingInstaller { get; set; }
    public string? RestartExecutablePath { get; set; }

    // No installer is ever started, so these never fire.
    public event Func<object, EventArgs, Task>? PreparingToExitAsync { add { } remove { } }
    public event Func<object, EventArgs, bool>? InstallerProcessAboutToStart { add { } remove { } }

    /// <summary>Checks every interval (the first at once when doInitialCheck); only a newer version is shown.</summary>
    public Task StartLoop(bool doInitialCheck, bool forceInitialCheck, TimeSpan interval)
    {
        // forceInitialCheck goes unused here: the first check runs at once whenever doInitialCheck
        // is set, whereas NetSparkleUpdater can hold that check back after a recent check unless
        // it is forced.
        StopLoop();
        _loop = new CancellationTokenSource();
        _ = RunLoopAsync(doInitialCheck, interval, _loop.Token);
        return Task.CompletedTask;
    }

    public void StopLoop() => _loop?.Cancel();

    /// <summary>
    /// ignoreSkippedVersions is ignored because this stub keeps no skipped versions;
    /// NetSparkleUpdater can leave out a version the user chose to skip.
    /// </summary>
    public Task<UpdateInfo> CheckForUpdatesQuietly(bool ignoreSkippedVersions) => CheckAsync(false);

    public Task<UpdateInfo> CheckForUpdatesAtUserRequest(bool ignoreSkippedVersions) => CheckAsync(true);

    public void Dispose() => StopLoop();

    private async Task RunLoopAsync(bool checkNow, TimeSpan interval, CancellationToken token)
    {
        try
        {
            while (true)
            {
                if (checkNow)
                {
                    var info = await CheckAsync(false);
                    if (info.Status == UpdateStatus.UpdateAvailable && !token.IsCancellationRequested)
                    {
                        UIFactory?.ShowUpdateCheckResult(info);
                    }
                }

                checkNow = true;
                await Task.Delay(interval, token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task<UpdateInfo> CheckAsync(bool showResult)
    {
        var installed = Normalize(_referenceAssembly is null
            ? Assembly.GetEntryAssembly()?.GetName().Version
            : AssemblyName.GetAssemblyName(_referenceAssembly).Version);
        UpdateInfo info;
        try
        {
            var feed = XDocument.Parse(await Http.GetStringAsync(AppCastUrl));
            // Each item's enclosure carries its version in sparkle:version.
            var latest = feed.Descendants().Where(e => e.Name.LocalName == "enclosure")
                .Select(e => e.Attributes().FirstOrDefault(a => a.Name.LocalName == "version")?.Value)
                .Select(v => Version.TryParse(v, out var parsed) ? parsed : null)
                .OfType<Version>()
                .MaxBy(Normalize);
            info = latest is null
                ? new UpdateInfo(UpdateStatus.CouldNotDetermine, null)
                : new UpdateInfo(Normalize(latest) > installed ? UpdateStatus.UpdateAvailable : UpdateStatus.UpdateNotAvailable, latest);
            LogWriter?.PrintMessage("Appcast {0}: {1} (installed {2}, newest {3})", AppCastUrl, info.Status, installed, latest?.ToString() ?? "none");
        }
        catch (Exception ex)
        {
            info = new UpdateInfo(UpdateStatus.CouldNotDetermine, null);
            LogWriter?.PrintMessage("Appcast {0} could not be read: {1}", AppCastUrl, ex.Message);
        }

        if (showResult)
        {
            UIFactory?.ShowUpdateCheckResult(info);
        }

        return info;
    }

    private static Version Normalize(Version? v) =>
        v is null ? new Version(0, 0, 0, 0) : new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
