using System;
using System.Globalization;
using System.Text;

namespace GTP.Licence
{
    public static class LicenceReader
    {
        public static LicenceInformation TestLicence(string licenceKey)
        {
            LicenceInformation? licenceInformationNullable = null;

            try
            {
                licenceInformationNullable = ReadLicense(licenceKey);
            }
            catch (Exception)
            {
                throw new InvalidLicenceException();
            }

            if (!IsValid(licenceInformationNullable))
            {
                throw new InvalidLicenceException();
            }

            return licenceInformationNullable;
        }

        private static bool IsValid(LicenceInformation licenceInformation)
        {
            // Die Lizenz ist ungültig, wenn sie für ein anderes Programm ist
            // oder wenn die Lizenz nicht mehr gültig ist.
            return licenceInformation.Product == Common.Consts.APP_TITLE &&
                   licenceInformation.ValidUntil > DateTime.Now;
        }

        private static LicenceInformation ReadLicense(string licenceKey)
        {
            // Steht in der Base64-Kodierung
            // Zeichen '#' statt '=' am Ende
            // Zeichen '-' werden entfernt

            string base64Content = licenceKey
                .Replace("-", "")
                .Replace("#", "=");

            // Fehlendes Padding ergänzen
            int remainder = base64Content.Length % 4;
            if (remainder != 0)
            {
                base64Content = base64Content.PadRight(base64Content.Length + (4 - remainder), '=');
            }

            // Base64 in Byte-Array umwandeln
            byte[] licenceByteArray;
            try
            {
                licenceByteArray = Convert.FromBase64String(base64Content);
            }
            catch (FormatException)
            {
                throw new InvalidLicenceException();
            }

            string[] licence = Encoding.UTF8.GetString(licenceByteArray).Split('-');

            // Einfache geheime Prüfung vorbei
            if (licence.Length != 4)
            {
                throw new InvalidLicenceException();
            }

            // Prüfung, ob es ein Datum ist
            DateTime parsedDate;
            if (!DateTime.TryParseExact(licence[3], "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
            {
                throw new InvalidLicenceException(); // Wenn das Datum nicht im richtigen Format ist
            }

            LicenceInformation licenceInformation = new LicenceInformation()
            {
                Product = licence[0],
                LicenceOwner = licence[1],
                Version = licence[2],
                ValidUntil = parsedDate
            };

            return licenceInformation;
        }

    }
}
