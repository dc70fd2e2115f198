/*
 * The first commit's second ExtractClassNumber from StudentView.5.xaml.cs, kept out of the build
 * (GTP.csproj). The built one is the static ExtractClassNumber in StudentView.3.xaml.cs, which
 * reads only leading digits and gives 999 where there are none; this one takes the first digits
 * anywhere in the name and gives int.MaxValue where there are none.
 */
using GTP.Data;
using System.Text.RegularExpressions;

namespace GTP.Views
{
    public partial class StudentView
    {
        /**************************************/
        /// <summary>
        /// Extrahiert die numerische Komponente aus einem Klassennamen.
        /// Beispiele: "5a" → 5, "10b" → 10
        /// </summary>
        private int ExtractClassNumber(string className)
        {
            // A null or empty name returns int.MaxValue so such classes sort after all numbered
            // ones.
            if (string.IsNullOrEmpty(className))
                return int.MaxValue; // Leere Namen ans Ende

            // Regex: Findet alle Ziffern im String
            var match = Regex.Match(className, @"\d+");

            // A name without any digit, such as "Vorklasse", also maps to int.MaxValue and sorts
            // last, then by name.
            if (!match.Success)
                return int.MaxValue; // Keine Zahl gefunden → ans Ende

            // Erste gefundene Zahl zurückgeben
            return int.Parse(match.Value);
        }
    }
}
