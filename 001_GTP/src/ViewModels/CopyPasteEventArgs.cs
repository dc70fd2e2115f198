/*
 * Event data for a copy or paste request: the action, an optional student and day, and the copied
 * items.
 */
using GTP.Models;
using GTP.Types;
using System;

namespace GTP.ViewModels
{
    public class CopyPasteEventArgs : EventArgs
    {
        public CopyPasteAction Action { get; set; }
        public GTP.Entities.Student? Student { get; set; }
        public Types.Day? Day { get; set; }
        public CopyItem[] Items { get; set; }
    }
}
