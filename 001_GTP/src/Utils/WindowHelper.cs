/*
 * Switches a window's title bar between dark and light through a DWM window attribute, and picks
 * an owner window for dialogs. SetDarkTitleBar applies the mode at once to a loaded window;
 * otherwise it defers the work to the SourceInitialized and Loaded events. Every path goes through
 * ApplyDarkMode. GetSafeOwner reads Application.Windows and window state, so it has to run on the
 * UI thread.
 */
using GTP.Gui;
using Serilog;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GTP.Utils
{
    public static class WindowHelper
    {
        /// <summary>
        /// Returns an HRESULT, where 0 means the attribute was set.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, uint attr, ref int attrValue, int attrSize);

        // DWMWA_USE_IMMERSIVE_DARK_MODE = 20 for Windows 10 20H1+ and Windows 11,
        // DWMWA_USE_IMMERSIVE_DARK_MODE = 19 for older Windows 10 builds (1809 / 18362).
        private const uint DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
        private const uint DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        /// <summary>
        /// Applies the dark or light title bar mode to a specific window. If the window is already
        /// loaded, the mode is applied at once; otherwise it is applied when the window handle is
        /// created (SourceInitialized) and again when the window has loaded.
        /// </summary>
        public static void SetDarkTitleBar(Window window, bool isDarkMode)
        {
            try
            {
                if (window == null) return;

                // The helper may be created before any handle exists. Handle reads IntPtr.Zero
                // until the HWND is created, which is why every path checks it.
                var hwndSource = new WindowInteropHelper(window);

                // If the window is already loaded, the handle exists immediately — apply once.
                if (window.IsLoaded)
                {
                    var hwnd = hwndSource.Handle;
                    // A loaded window with no handle gets neither the mode nor any handlers,
                    // because the method returns either way.
                    if (hwnd != IntPtr.Zero)
                    {
                        ApplyDarkMode(hwnd, isDarkMode);
                        Log.Debug("Dark mode applied immediately (window already loaded): {Mode}", isDarkMode ? "Dark" : "Light");
                    }
                    return;
                }

                var appliedViaSourceInitialized = false;

                // SourceInitialized fires once the HWND exists and before the first render, so the
                // title bar appears in the chosen mode from the start.
                window.SourceInitialized += (s, e) =>
                {
                    var hwnd = hwndSource.Handle;
                    if (hwnd != IntPtr.Zero)
                    {
                        ApplyDarkMode(hwnd, isDarkMode);
                        appliedViaSourceInitialized = true;
                        Log.Debug("Dark mode applied via SourceInitialized: {Mode}", isDarkMode ? "Dark" : "Light");
                    }
                };

                window.Loaded += (s, e) =>
                {
                    // Handle should definitely exist after Loaded, so apply/confirm here too
                    var hwnd = hwndSource.Handle;
                    if (hwnd != IntPtr.Zero)
                    {
                        // This runs whether or not the SourceInitialized handler ran. If that
                        // event fired before this call subscribed, this is the only place the mode
                        // gets set.
                        ApplyDarkMode(hwnd, isDarkMode);

                        Log.Debug("Dark mode applied/confirmed via Loaded event: {Mode}", isDarkMode ? "Dark" : "Light");
                    }
                };
            }
            catch (Exception ex)
            {
                // Failures are only logged at Debug level and then swallowed, so callers get no
                // sign that the title bar was left unchanged.
                Log.Debug(ex, "SetDarkTitleBar failed: {Message}", ex.Message);
            }
        }

        private static void ApplyDarkMode(IntPtr hwnd, bool isDarkMode)
        {
            if (hwnd == IntPtr.Zero) return;

            // The attribute takes a 4-byte BOOL, hence an int of 1 or 0 passed by reference with
            // sizeof(int).
            var useDarkMode = isDarkMode ? 1 : 0;

            // Try the documented attribute first (Windows 10 20H1+ and Windows 11),
            // then fall back to the pre-20H1 value for older Windows 10 builds.
            var hr = DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDarkMode, sizeof(int));
            // A nonzero HRESULT, as on builds that only know attribute 19, triggers the retry. The
            // retry's result is not checked, and the log line below is written either way.
            if (hr != 0)
            {

                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1, ref useDarkMode, sizeof(int));
            }
            Log.Debug("Title bar set to {Mode} mode for window handle {Handle}", isDarkMode ? "Dark" : "Light", hwnd);
        }

        /// <summary>
        /// Checks if the Windows version supports dark title bars (Windows 10 1809 and later).
        /// </summary>
        public static bool IsDarkTitleBarSupported()
        {
            var version = Environment.OSVersion.Version;
            // Both parts must hold. For example, 10.0.19045 passes and 10.0.17134 fails on the
            // build number.
            return version.Major >= 10 && version.Build >= 17763; // Windows 10 1809
        }

        /// <summary>
        /// Gets a valid owner window for dialogs/message boxes. Only a loaded, <em>realized</em>
        /// <see cref="MainWindow"/> qualifies — <see langword="null"/> otherwise, in which case the
        /// caller shows the dialog without an owner.
        /// </summary>
        public static Window GetSafeOwner()
        {
            // First try to find a valid, fully loaded and realized main window among all windows
            if (Application.Current?.Windows != null)
            {
                foreach (Window window in Application.Current.Windows)
                {
                    // PresentationSource.FromVisual is non-null only while the window is tied to a
                    // live HWND, so a closed window does not qualify. The first match in
                    // collection order wins.
                    if (window is MainWindow && window.IsLoaded &&
                        PresentationSource.FromVisual(window) != null)
                    {
                        return window;
                    }
                }
            }

            // Fallback: try the dedicated MainWindow property
            var mainWindow = Application.Current?.MainWindow;
            // These are the same three checks as the loop, so a MainWindow property set to any
            // other window type is never returned.
            if (mainWindow != null && mainWindow.IsLoaded &&
                PresentationSource.FromVisual(mainWindow) != null &&
                mainWindow is MainWindow)
            {
                return mainWindow;
            }

            // No suitable owner window found
            return null;
        }
    }
}
