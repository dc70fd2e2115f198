/*
 * Maps an UploadStatus to a new solid brush for bindings: Pending becomes gray, Uploading orange,
 * Success green and Error red. Any other enum value, or a bound value that is not an UploadStatus
 * at all, gives black. Only the forward direction is supported, and ConvertBack throws.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using GTP.DialogWindows;

namespace GTP.Converters
{
    /// <summary>
    /// Converter für Upload-Status auf Farbe
    /// </summary>
    public class UploadStatusToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is UploadStatus status)
            {
                return status switch
                {
                    UploadStatus.Pending => new SolidColorBrush(System.Windows.Media.Colors.Gray),
                    UploadStatus.Uploading => new SolidColorBrush(System.Windows.Media.Colors.Orange),
                    UploadStatus.Success => new SolidColorBrush(System.Windows.Media.Colors.Green),
                    UploadStatus.Error => new SolidColorBrush(System.Windows.Media.Colors.Red),
                    _ => new SolidColorBrush(System.Windows.Media.Colors.Black)
                };
            }

            // Null or non-status input, such as a binding whose source is not yet set, ends up
            // here.
            return new SolidColorBrush(System.Windows.Media.Colors.Black);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

}
