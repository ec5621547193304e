using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using LibVLCSharp.Shared;

namespace NorleVex.Services;

/// <summary>
/// Discovers the native LibVLC directory at startup (a <c>libvlc/&lt;arch&gt;</c>
/// subdirectory, or libvlc.dll + libvlccore.dll directly in the application
/// or parent directory) and calls <see cref="Core.Initialize"/> with it.
/// When no such directory is found, LibVLC's own default lookup is tried.
///
/// Also holds the shared <see cref="LibVLC"/> instance used by the app's
/// players, probe and thumbnail extraction.
/// </summary>
public static class VlcInitializer
{
    private static readonly object SyncRoot = new();
    private static bool _initialized;
    private static Exception? _lastError;
    private static LibVLC? _sharedLibVlc;

    /// <summary>
    /// Absolute directory containing <c>libvlc.dll</c> + plugins once
    /// <see cref="EnsureInitialized"/> has succeeded with an explicit directory. Null before.
    /// </summary>
    public static string? NativeDirectory { get; private set; }

    /// <summary>
    /// Last exception thrown during initialization.
    /// </summary>
    public static Exception? LastError => _lastError;

    /// <summary>
    /// Idempotent native-library bootstrap. Safe to call from any thread; only
    /// the first successful call actually runs the probe.
    /// </summary>
    public static void EnsureInitialized()
    {
        // This read has no lock, to keep the fast path cheap. It is checked again under SyncRoot,
        // so only one thread runs Core.Initialize.
        if (_initialized)
        {
            return;
        }

        lock (SyncRoot)
        {
            if (_initialized)
            {
                return;
            }

            Exception? lastError = null;

            // A directory found on disk is tried first. If that fails, the default lookup is still
            // tried.
            string? explicitDirectory = FindNativeDirectory();
            if (explicitDirectory is not null)
            {
                try
                {
                    Core.Initialize(explicitDirectory);
                    NativeDirectory = explicitDirectory;
                    _initialized = true;
                    _lastError = null;
                    return;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }

            try
            {
                // Null leaves native library discovery to LibVLC's own default search.
                Core.Initialize(null!);
                _initialized = true;
                _lastError = null;
                return;
            }
            catch (Exception ex)
            {
                lastError = ex;
            }

            // At this point lastError holds the default lookup's exception, so that becomes the
            // inner exception.
            _lastError = lastError;
            throw new InvalidOperationException(
                $"LibVLC native libraries could not be initialized. " +
                $"Probed directories: {string.Join(", ", DescribeProbedDirectories())}.",
                lastError);
        }
    }

    /// <summary>
    /// Shared <see cref="LibVLC"/> instance. Lazily created on first access.
    /// </summary>
    public static LibVLC SharedLibVlc
    {
        get
        {
            EnsureInitialized();
            lock (SyncRoot)
            {
                // Built only after Core.Initialize has succeeded. It is created once under the
                // lock and shared by every caller.
                return _sharedLibVlc ??= new LibVLC();
            }
        }
    }

    /// <summary>
    /// Tries to initialize; never throws. Returns true on success.
    /// <paramref name="error"/> holds a user-facing description on failure.
    /// </summary>
    public static bool TryEnsureInitialized(out string? error)
    {
        try
        {
            EnsureInitialized();
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            // Only the message is passed out. The inner exception stays available through
            // LastError.
            error = ex.Message;
            return false;
        }
    }

    private static string? FindNativeDirectory()
    {
        foreach (string candidate in EnumerateCandidateDirectories(GetRuntimeIdentifier()))
        {
            if (IsLibVlcDirectory(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Order: the assembly directory, then the base directory, then its parent. Each one yields
    /// libvlc/&lt;rid&gt; before the root itself. The seen set drops case-insensitive duplicates,
    /// for example when the assembly directory equals the base directory.
    /// </summary>
    private static IEnumerable<string> EnumerateCandidateDirectories(string rid)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        string? assemblyDirectory = GetAssemblyDirectory();
        if (assemblyDirectory is not null)
        {
            foreach (string dir in Expand(assemblyDirectory, rid))
            {
                if (seen.Add(dir))
                {
                    yield return dir;
                }
            }
        }

        string? baseDirectory = AppContext.BaseDirectory;
        if (!string.IsNullOrEmpty(baseDirectory))
        {
            // Trimming matters. GetDirectoryName("C:\app\") returns "C:\app", not its parent, so
            // without it the parent probe would repeat the base directory.
            string fromBase = Path.TrimEndingDirectorySeparator(baseDirectory);
            foreach (string dir in Expand(fromBase, rid))
            {
                if (seen.Add(dir))
                {
                    yield return dir;
                }
            }

            string? parent = SafeGetDirectoryName(fromBase);
            if (!string.IsNullOrEmpty(parent))
            {
                foreach (string dir in Expand(parent, rid))
                {
                    if (seen.Add(dir))
                    {
                        yield return dir;
                    }
                }
            }
        }
    }

    private static IEnumerable<string> Expand(string root, string rid)
    {
        // With root C:\app and rid win-x64 this yields C:\app\libvlc\win-x64, then C:\app.
        yield return Path.Combine(root, "libvlc", rid);
        yield return root;
    }

    private static bool IsLibVlcDirectory(string directory)
    {
        if (string.IsNullOrEmpty(directory))
        {
            return false;
        }

        try
        {
            // Both DLLs must be present. Any I/O exception counts as not found.
            return File.Exists(Path.Combine(directory, "libvlc.dll")) &&
                   File.Exists(Path.Combine(directory, "libvlccore.dll"));
        }
        catch
        {
            return false;
        }
    }

    private static string? GetAssemblyDirectory()
    {
        try
        {
            // Location is empty for single-file bundles, and that case returns null.
            string? location = typeof(VlcInitializer).Assembly.Location;
            if (!string.IsNullOrEmpty(location))
            {
                string? dir = Path.GetDirectoryName(location);
                if (!string.IsNullOrEmpty(dir))
                {
                    return dir;
                }
            }
        }
        catch
        {
            // Location unavailable - fall through.
        }

        return null;
    }

    private static string? SafeGetDirectoryName(string path)
    {
        try { return Path.GetDirectoryName(path); } catch { return null; }
    }

    private static string GetRuntimeIdentifier()
    {
        // Every architecture other than X86 and Arm64 maps to win-x64. Only Windows folder names
        // are produced.
        return RuntimeInformation.ProcessArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.X86 => "win-x86",
            System.Runtime.InteropServices.Architecture.Arm64 => "win-arm64",
            _ => "win-x64"
        };
    }

    /// <summary>
    /// Re-runs the same lazy enumeration so the error message lists exactly the candidates that
    /// were probed.
    /// </summary>
    private static IEnumerable<string> DescribeProbedDirectories()
    {
        foreach (string dir in EnumerateCandidateDirectories(GetRuntimeIdentifier()))
        {
            yield return dir;
        }
    }
}
