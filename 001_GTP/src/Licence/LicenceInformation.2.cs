/*
 * Holds the four dash-separated fields that LicenceReader decodes from a licence key.
 */
using System;

namespace GTP.Licence
{
    public class LicenceInformation
    {
        public string LicenceOwner { get; set; }
        public string Product { get; set; }
        public string Version { get; set; }
        public DateTime ValidUntil { get; set; }
    }
}
