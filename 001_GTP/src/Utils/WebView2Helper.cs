/*
 * Builds a scrollbar stylesheet in the colours of the current light or dark theme and injects it
 * into the page shown by a WebView2 through a script. The script reuses one style element found by
 * its id, so calling it again after each navigation replaces the rules instead of stacking them. A
 * failed script call is only logged.
 */
using GTP.Extensions;
using Microsoft.Web.WebView2.Core;
using Serilog;

namespace GTP.Utils
{
    /// <summary>
    /// Styles the scrollbars of pages shown in WebView2 to match the light or dark theme. A new
    /// document drops the style again, so callers apply it after every navigation.
    /// </summary>
    public static class WebView2Helper
    {
        public static async Task ApplyThemeAwareScrollbar(CoreWebView2? coreWebView2)
        {
            if (coreWebView2 == null)
                return;

            var dark = WindowExtensions.IsDarkTheme();
            var track = dark ? "#1E1E1E" : "#F1F1F1";
            var thumb = dark ? "#555555" : "#C1C1C1";
            var thumbHover = dark ? "#777777" : "#A8A8A8";
            // Braces are doubled for the interpolation. The CSS contains no quotes or backslashes,
            // so it can sit inside the script's single-quoted string as it is.
            var css = $"::-webkit-scrollbar{{width:12px;height:12px}}" +
                      $"::-webkit-scrollbar-track{{background:{track}}}" +
                      $"::-webkit-scrollbar-thumb{{background:{thumb};border-radius:6px;border:3px solid {track}}}" +
                      $"::-webkit-scrollbar-thumb:hover{{background:{thumbHover}}}" +
                      $"html{{scrollbar-color:{thumb} {track}}}";
            var script =
                "(function(){var s=document.getElementById('gtp-scrollbar-style');" +
                "if(!s){s=document.createElement('style');s.id='gtp-scrollbar-style';(document.head||document.documentElement).appendChild(s);}" +
                $"s.textContent='{css}';}})();";

            try
            {
                // The style is only cosmetic. A failure leaves the page with its default
                // scrollbars and is logged at debug level.
                await coreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Scrollbar-Stil konnte nicht gesetzt werden");
            }
        }
    }
}
