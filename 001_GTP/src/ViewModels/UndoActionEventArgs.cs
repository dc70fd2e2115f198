/*
 * Event data wrapping one undo action, which the sender must set.
 */
using System;

using GTP.Entities;
using GTP.Models;

namespace GTP.ViewModels
{
    public class UndoActionEventArgs : EventArgs
    {
        public UndoAction Action { get; set; } = null!;
    }
}
