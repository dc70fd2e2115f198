using System;

namespace GTP.Models
{
    /// <summary>
    /// Represents an item that can be copied to another class
    /// </summary>
    [Serializable]
    public class CopyItem
    {
        /// <summary>
        /// Acronym of the item to copy; it is the only data carried.
        /// </summary>
        public string Acronym { get; set; }
    }
}
