using Telerik.Windows.Controls.GridView;

namespace GTP.Data
{
    /// <summary>
    /// Carries the grid cell a cell event is about (StudentView's CellLoaded handler).
    /// </summary>
    public class CellEventArgs : EventArgs
    {
        public CellEventArgs(GridViewCell cell)
        {
            Cell = cell;
        }

        public GridViewCell Cell { get; }
    }
}
