/*
 * Sets a Windows window's small and large icons from an .ico file, loading each at the size the
 * system metrics report for the window's DPI. Off Windows, or without a native handle or an icon
 * path, it does nothing. The icon path is either Assets beside the assembly or a copy of the
 * embedded resource written to the temp folder. The DPI and metric lookups each fall back step by
 * step, and the loaded icon handles are destroyed when the window closes.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace NorleVex.Services;

internal static class WindowIconHelper
{
    /// <summary>
    /// Win32 values for LoadImage, WM_SETICON and the SM_CX/CY icon metrics, named as in the
    /// Windows headers.
    /// </summary>
    private const uint ImageIcon = 1;
    private const uint LrLoadFromFile = 0x0010;
    private const int WmSetIcon = 0x0080;
    private const int IconSmall = 0;
    private const int IconBig = 1;
    private const int SmCxIcon = 11;
    private const int SmCyIcon = 12;
    private const int SmCxSmIcon = 49;
    private const int SmCySmIcon = 50;

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadImage(
        IntPtr hInst,
        string name,
        uint type,
        int cx,
        int cy,
        uint fuLoad);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetricsForDpi(int nIndex, uint dpi);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>
    /// Needs the window's native handle, so calling it before the window has one does nothing;
    /// every failure path returns silently.
    /// </summary>
    public static void ApplyBestFitIcon(Window window)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        IPlatformHandle? platformHandle = window.TryGetPlatformHandle();
        IntPtr? handle = platformHandle?.Handle;
        if (!handle.HasValue || handle.Value == IntPtr.Zero)
        {
            return;
        }

        string? iconPath = ResolveIconPath();
        if (iconPath is null)
        {
            return;
        }

        // The fallbacks 16 and 32 are used only when both the DPI-aware and the plain metric
        // queries return no positive value.
        uint dpi = GetWindowDpi(handle.Value, window);
        int smallWidth = GetSystemMetricForDpi(SmCxSmIcon, dpi, 16);
        int smallHeight = GetSystemMetricForDpi(SmCySmIcon, dpi, 16);
        int bigWidth = GetSystemMetricForDpi(SmCxIcon, dpi, 32);
        int bigHeight = GetSystemMetricForDpi(SmCyIcon, dpi, 32);

        // A zero handle means loading at that size failed, and the matching WM_SETICON is then
        // skipped rather than treated as an error.
        IntPtr smallIcon = LoadImage(
            IntPtr.Zero,
            iconPath,
            ImageIcon,
            smallWidth,
            smallHeight,
            LrLoadFromFile);

        IntPtr bigIcon = LoadImage(
            IntPtr.Zero,
            iconPath,
            ImageIcon,
            bigWidth,
            bigHeight,
            LrLoadFromFile);

        if (smallIcon != IntPtr.Zero)
        {
            SendMessage(handle.Value, WmSetIcon, IconSmall, smallIcon);
        }

        if (bigIcon != IntPtr.Zero)
        {
            SendMessage(handle.Value, WmSetIcon, IconBig, bigIcon);
        }

        // The window keeps using the handles until it closes, so they are destroyed in Closed
        // rather than right after SendMessage.
        window.Closed += (_, _) =>
        {
            if (smallIcon != IntPtr.Zero)
            {
                DestroyIcon(smallIcon);
            }

            if (bigIcon != IntPtr.Zero)
            {
                DestroyIcon(bigIcon);
            }
        };
    }

    /// <summary>
    /// Prefers Assets/NorleVex.ico beside the assembly; an exception or an empty location falls
    /// through to the temp copy.
    /// </summary>
    private static string? ResolveIconPath()
    {
        try
        {
            string? assemblyDirectory = Path.GetDirectoryName(typeof(WindowIconHelper).Assembly.Location);
            if (!string.IsNullOrWhiteSpace(assemblyDirectory))
            {
                string candidate = Path.Combine(assemblyDirectory, "Assets", "NorleVex.ico");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
        catch
        {
            // Fall back to an extracted temp copy below.
        }

        try
        {
            string tempDirectory = Path.Combine(Path.GetTempPath(), "NorleVex");
            Directory.CreateDirectory(tempDirectory);
            string iconPath = Path.Combine(tempDirectory, "NorleVex.ico");

            // An existing temp copy is reused as it is, so the resource is written only when that
            // file is absent.
            if (!File.Exists(iconPath))
            {
                using var icon = AssetLoader.Open(new Uri("avares://NorleVex/Assets/NorleVex.ico"));
                using var file = File.Create(iconPath);
                icon.CopyTo(file);
            }

            return iconPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Asks Windows for the window's DPI and falls back to the render scaling times 96 when the
    /// call is missing or returns 0.
    /// </summary>
    private static uint GetWindowDpi(IntPtr hwnd, Window window)
    {
        try
        {
            uint windowDpi = GetDpiForWindow(hwnd);
            if (windowDpi > 0)
            {
                return windowDpi;
            }
        }
        catch (EntryPointNotFoundException)
        {
            // Older Windows releases do not expose GetDpiForWindow.
        }
        catch (DllNotFoundException)
        {
            // User32 is available on Windows in normal configurations.
        }

        // Example: a RenderScaling of 1.25 gives Math.Round(120.0) = 120; a non-positive scaling
        // counts as 1, giving 96.
        double scaling = window.RenderScaling;
        return (uint)Math.Round(96 * (scaling > 0 ? scaling : 1));
    }

    /// <summary>
    /// Tries GetSystemMetricsForDpi, then the process-wide GetSystemMetrics, then the nominal
    /// fallback, returning the first positive result.
    /// </summary>
    private static int GetSystemMetricForDpi(int index, uint dpi, int fallback)
    {
        try
        {
            int valueForDpi = GetSystemMetricsForDpi(index, dpi);
            if (valueForDpi > 0)
            {
                return valueForDpi;
            }
        }
        catch (EntryPointNotFoundException)
        {
            // Fall back to the process-level system metric API.
        }
        catch (DllNotFoundException)
        {
            // Fall back to the nominal dimension below.
        }

        try
        {
            int metric = GetSystemMetrics(index);
            if (metric > 0)
            {
                return metric;
            }
        }
        catch
        {
            // Use the nominal dimension.
        }

        return fallback;
    }
}
