/*
 * Fills school details from the configuration into square-bracket placeholders in text and reports
 * which required details are still empty. The constructor captures the school name and the
 * SchoolInfo object once. Replace substitutes every known placeholder and turns missing values
 * into empty text. GetMissingRequiredFields and CanPrint tell callers whether all required details
 * are present before they print.
 */
using GTP.Config;

namespace GTP.Printer
{
    /// <summary>
    /// Service für Schulinformations-Templates mit Platzhalter-Ersetzung.
    /// </summary>
    public class SchoolInfoTemplateService
    {
        /// <summary>
        /// Never null: a configuration without SchoolInfo gets an empty one, so every placeholder
        /// then resolves to empty text.
        /// </summary>
        private readonly SchoolInfo _schoolInfo;
        private readonly string? _schoolName;

        public SchoolInfoTemplateService(Configuration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            _schoolInfo = configuration.SchoolInfo ?? new SchoolInfo();
            // The school name comes from the licence owner, and a blank owner is stored as an
            // empty string.
            _schoolName = string.IsNullOrWhiteSpace(configuration.LicenceOwner)
                ? ""
                : configuration.LicenceOwner;
        }

        public string SchoolName => _schoolName ?? "";
        public SchoolInfo Info => _schoolInfo;

        /// <summary>
        /// Ersetzt Platzhalter im Text durch echte Schuldaten.
        /// Sollte als letzter Schritt vor der Druckausgabe ausgeführt werden.
        /// </summary>
        public string Replace(string? text)
        {
            // Null and empty input are returned unchanged, so a null text stays null.
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // Each placeholder is matched exactly and case-sensitively, and every occurrence is
            // replaced. The placeholders are distinct strings, so their order matters only when an
            // inserted value itself contains a later placeholder, which would then be replaced
            // too. Several placeholders can map to one value; both address forms, for example,
            // print Info.Address.
            return text
                .Replace("[SCHULNAME]", SchoolName)
                .Replace("[NAME DER SCHULE / DES SCHULTRÄGERS]", SchoolName)
                .Replace("[ANSCHRIFT SCHULE]", Info.Address ?? "")
                .Replace("[ANSCHRIFT SCHULE/SCHULTRÄGER]", Info.Address ?? "")
                .Replace("[TELEFON SCHULE]", Info.Phone ?? "")
                .Replace("[E-MAIL SCHULE]", Info.Email ?? "")
                .Replace("[NAME SCHULLEITUNG]", Info.HeadOfSchool ?? "")
                .Replace("[SCHULLEITUNG / VERTRETUNGSBERECHTIGTE PERSON]", Info.HeadOfSchool ?? "")
                .Replace("[SCHULTRÄGER, ANSCHRIFT]", Info.SchoolBoard ?? "")
                .Replace("[BUNDESLAND]", Info.FederalState ?? "")
                .Replace("[SCHULGESETZ/§§]", Info.SchoolLawBasis ?? "")
                .Replace("[SCHULJAHR]", Info.SchoolYear ?? "")
                .Replace("[NAME/FUNKTION DSB DER SCHULE]", Info.DataProtectionOfficer ?? "")
                .Replace("[KONTAKTDATEN DSB DER SCHULE]", Info.DataProtectionOfficerContact ?? "")
                .Replace("[ZUSTÄNDIGE LANDESDATENSCHUTZBEHÖRDE]", Info.SupervisoryAuthority ?? "")
                .Replace("[ANSCHRIFT AUFSICHTSBEHÖRDE]", Info.SupervisoryAuthorityAddress ?? "")
                .Replace("[ZUSTÄNDIGE LANDESDATENSCHUTZBEHÖRDE, ANSCHRIFT]", Info.SupervisoryAuthorityAddress ?? "")
                .Replace("[WEBSEITE/KONTAKT AUFSICHTSBEHÖRDE]", Info.SupervisoryAuthorityWebsite ?? "");
        }

        /// <summary>
        /// Prüft ob ein Feld einen nutzbaren Wert hat (nicht null, nicht leer, nicht nur Leerzeichen).
        /// </summary>
        public bool HasValue(string? value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Liefert eine Liste aller fehlenden Pflichtfelder für vollständige Datenschutzdokumente.
        /// </summary>
        public List<string> GetMissingRequiredFields()
        {
            // Ten fields are required here; the school board, the legal basis, the school year and
            // the supervisory authority website are filled by Replace but not checked.
            var missing = new List<string>();

            if (string.IsNullOrWhiteSpace(_schoolName))
            {
                missing.Add("Name der Schule (aus der Lizenz)");
            }

            if (string.IsNullOrWhiteSpace(Info.Address))
            {
                missing.Add("Anschrift der Schule");
            }

            if (string.IsNullOrWhiteSpace(Info.Phone))
            {
                missing.Add("Telefon");
            }

            if (string.IsNullOrWhiteSpace(Info.Email))
            {
                missing.Add("E-Mail");
            }

            if (string.IsNullOrWhiteSpace(Info.HeadOfSchool))
            {
                missing.Add("Schulleitung");
            }

            if (string.IsNullOrWhiteSpace(Info.FederalState))
            {
                missing.Add("Bundesland");
            }

            if (string.IsNullOrWhiteSpace(Info.DataProtectionOfficer))
            {
                missing.Add("Datenschutzbeauftragte/r der Schule");
            }

            if (string.IsNullOrWhiteSpace(Info.DataProtectionOfficerContact))
            {
                missing.Add("Kontakt Datenschutzbeauftragte/r");
            }

            if (string.IsNullOrWhiteSpace(Info.SupervisoryAuthority))
            {
                missing.Add("Zuständige Landesdatenschutzbehörde");
            }

            if (string.IsNullOrWhiteSpace(Info.SupervisoryAuthorityAddress))
            {
                missing.Add("Anschrift der Aufsichtsbehörde");
            }

            return missing;
        }

        /// <summary>
        /// Prüft ob der Druck sicher ist — alle Pflichtfelder ausgefüllt.
        /// </summary>
        public bool CanPrint()
        {
            // True only when none of the fields checked in GetMissingRequiredFields is blank.
            return !GetMissingRequiredFields().Any();
        }
    }
}
