/*
 * Event data carrying the selected student view mode.
 */
using GTP.Models;
using System;

namespace GTP.ViewModels
{
    public class ViewModeEventArgs : EventArgs
    {
        public StudentViewMode ViewMode { get; set; }

    }
}
