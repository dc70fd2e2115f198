/*
 * Turns an OfferingType into a display string for bindings. On each call it fetches the current
 * Configuration from the application's service provider, looks the type up in OfferingTimes and
 * returns the start time, end time or duration named by the converter parameter. Any missing
 * piece, such as a different value type, no parameter, no configuration, an unknown key or an
 * unknown parameter, yields the placeholder "??:??". Only the forward direction works.
 */
using GTP.Types;
using System;
using System.Windows.Data;

namespace GTP.Converters
{
    /// <summary>
    /// Konvertiert OfferingType zu den konfigurierten Zeiten
    /// </summary>
    public class OfferingTimeConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (value is OfferingType offeringType)
            {
                string? timeType = parameter as string;

                // Versuche Konfiguration zu holen (kann von überall aufgerufen werden)
                var config = GetConfigurationFromDataContext();

                if (timeType != null && config?.OfferingTimes != null && config.OfferingTimes.ContainsKey(offeringType))
                {
                    var timeConfig = config.OfferingTimes[offeringType];

                    // The parameter is lowercased before matching, so "StartTime" and "starttime"
                    // both work; a DurationMinutes of 45 becomes "45 Min".
                    return timeType.ToLower() switch
                    {
                        "starttime" => timeConfig.StartTime,
                        "endtime" => timeConfig.EndTime,
                        "duration" => $"{timeConfig.DurationMinutes.ToString()} Min",
                        _ => "??:??"
                    };
                }
            }

            return "??:??";
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Holt die Konfiguration über den ServiceProvider der App
        /// </summary>
        private GTP.Config.Configuration? GetConfigurationFromDataContext()
        {
            try
            {
                // Resolves the service anew on every conversion; if the application is not an App,
                // has no provider, or resolution throws, the result is null and Convert returns
                // the placeholder.
                var app = System.Windows.Application.Current as App;
                if (app?.ServiceProvider != null)
                {
                    var configurationService = app.ServiceProvider.GetService(typeof(GTP.Config.IConfigurationService));
                    return (configurationService as GTP.Config.IConfigurationService)?.Configuration;
                }
            }
            catch
            {
                // Fallback wenn Config nicht verfügbar
            }

            return null;
        }
    }
}
