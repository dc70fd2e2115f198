/*
 * Event data pairing a grid cell object with its column's header text.
 */
using System;

namespace GTP.ViewModels
{
    public class GridViewCellEventArgs : EventArgs
    {
        public object Cell { get; set; } = null!;
        public string ColumnHeader { get; set; } = null!;
    }
}
