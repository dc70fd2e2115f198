using GTP.Services;
using GTP.Types;
using System.Windows;

namespace GTP.Extensions
{
    public static class OfferingTypeExtensions
    {
        /// <summary>
        /// The school's own name for the offering type (OfferingTypeLabelService, configured in the
        /// administration); its [Description] text without a running App, or where the service has
        /// no name and answers with the member name. The views re-read it on LabelsChanged.
        /// </summary>
        public static string GetDescription(this OfferingType type)
        {
            var labelService = (Application.Current as App)?.ServiceProvider?.GetService(typeof(OfferingTypeLabelService)) as OfferingTypeLabelService;
            var label = labelService?.GetLabel(type);
            return label == null || label == type.ToString() ? ((Enum)type).GetDescription() : label;
        }
    }
}
