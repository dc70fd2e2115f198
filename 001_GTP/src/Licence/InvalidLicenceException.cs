/*
 * Exception with no message, thrown by LicenceReader whenever a licence key is rejected.
 */
using System;

namespace GTP.Licence
{
    public class InvalidLicenceException : Exception
    {
        public InvalidLicenceException()
        {
        }
    }
}
