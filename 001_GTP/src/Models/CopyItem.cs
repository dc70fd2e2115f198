/*
 * Serializable holder for a single acronym string.
 */
using System;

namespace GTP.Models
{
    [Serializable]
    public class CopyItem
    {
        public string Acronym { get; set; }
    }
}
