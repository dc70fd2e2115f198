using System;
using System.Runtime.InteropServices;
using System.Windows;
using GTP.Gui;
using Serilog;

namespace GTP.Utils;

public static class WindowHelper
{
    /// <summary>
    /// Attribute id used by older Windows 10 builds; only tried when the current id is rejected.
    /// </summary>
    private const uint DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
    private const uint DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    /// <summary>
    /// Returns an HRESULT; zero means the attribute was accepted, which ApplyDarkMode relies on to
    /// decide whether to retry.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, uint attr, ref int attrValue, int attrSize);

    /// <summary>
    /// Any exception, including a missing dwmapi.dll, is logged at debug level and swallowed, so
    /// callers never see a failure from this method.
    /// </summary>
    public static void SetDarkTitleBar(Window window, bool isDarkMode)
    {
        try
        {
            if (window == null) return;
            // The helper is created before the window has a handle; its Handle is read lazily
            // inside the handlers, once the native window exists.
            var helper = new System.Windows.Interop.WindowInteropHelper(window);

            // If window is already loaded, apply immediately
            if (window.IsLoaded)
            {
                // A loaded window can still report a zero handle, in which case nothing is applied
                // and the event handlers are not attached either.
                var hwndImmediate = helper.Handle;
                if (hwndImmediate != IntPtr.Zero)
                {
                    ApplyDarkMode(hwndImmediate, isDarkMode);
                    Log.Debug("Dark mode applied immediately (window already loaded): {Mode}", isDarkMode ? "Dark" : "Light");
                }
                return;
            }

            // Track if we've already applied via SourceInitialized
            bool appliedViaSourceInitialized = false;

            // Subscribe to SourceInitialized to apply as early as possible
            window.SourceInitialized += (s, e) =>
            {
                // SourceInitialized is the first point where the HWND exists, so the title bar can
                // be themed before the window is first drawn.
                var hwnd = helper.Handle;
                if (hwnd != IntPtr.Zero)
                {
                    ApplyDarkMode(hwnd, isDarkMode);
                    // This flag is set but never read by the Loaded handler, which applies the
                    // mode again regardless.
                    appliedViaSourceInitialized = true;
                    Log.Debug("Dark mode applied via SourceInitialized: {Mode}", isDarkMode ? "Dark" : "Light");
                }
            };

            // Also handle Loaded event
            // Note: Loaded is fired after SourceInitialized, so this acts as a backup
            window.Loaded += (s, e) =>
            {
                // Applying twice is harmless because the attribute value is the same each time;
                // this covers windows whose SourceInitialized already passed.
                var hwnd = helper.Handle;
                if (hwnd != IntPtr.Zero)
                {
                    ApplyDarkMode(hwnd, isDarkMode);
                    Log.Debug("Dark mode applied/confirmed via Loaded event: {Mode}", isDarkMode ? "Dark" : "Light");
                }
            };
        }
        catch (System.Exception ex)
        {
            // Non-fatal if API not available
            Log.Debug(ex, "SetDarkTitleBar failed: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// The value is sent as a 4-byte int where 1 means dark and 0 means light.
    /// </summary>
    private static void ApplyDarkMode(IntPtr hwnd, bool isDarkMode)
    {
        if (hwnd == IntPtr.Zero) return;

        int useDark = isDarkMode ? 1 : 0;
        int result = DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, sizeof(int));

        // Some Windows versions use a different attribute
        if (result != 0)
        {
            // The result of the fallback call is ignored, so the debug log below is written
            // whether or not either call succeeded.
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1, ref useDark, sizeof(int));
        }

        Log.Debug("Title bar set to {Mode} mode for window handle {Handle}",
                 isDarkMode ? "Dark" : "Light", hwnd);
    }

    public static bool IsDarkTitleBarSupported()
    {
        // Check if running on Windows 10 version 1809 (build 17763) or later.
        var version = Environment.OSVersion.Version;
        // Checks major and build independently, so any later major version with a lower build
        // number would report false.
        return version.Major >= 10 && version.Build >= 17763;
    }

    /// <summary>
    /// Returns a safe owner window for dialog creation with proper null checks.
    /// </summary>
    public static Window? GetSafeOwner()
    {
        // First priority: MainWindow if it's a properly loaded GTP.Gui.MainWindow
        if (Application.Current?.Windows != null)
        {
            // Scans all open windows first, so a loaded MainWindow is found even when
            // Application.MainWindow points to another window.
            foreach (Window window in Application.Current.Windows)
            {
                // A non-null PresentationSource means the window still has a live native handle,
                // so it can own a dialog without failing.
                if (window is MainWindow mainWindow &&
                    mainWindow.IsLoaded &&
                    PresentationSource.FromVisual(mainWindow) != null)
                {
                    return mainWindow;
                }
            }
        }

        // Second priority: Application.MainWindow if it's a proper MainWindow
        Window? mainWindowFromApp = Application.Current?.MainWindow;
        // Fallback for when the scan found nothing; it applies the same loaded, presented and
        // MainWindow-type checks.
        if (mainWindowFromApp != null &&
            mainWindowFromApp.IsLoaded &&
            PresentationSource.FromVisual(mainWindowFromApp) != null &&
            mainWindowFromApp is MainWindow)
        {
            return mainWindowFromApp;
        }

        // Return null if no safe owner is available - caller should handle this
        return null;
    }
}
