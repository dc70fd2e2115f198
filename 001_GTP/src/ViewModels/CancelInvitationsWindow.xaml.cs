/*
 * Adds a read-only e-mail status label to the recipient type for the cancellation list.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using GTP.Models;
using GTP.Services;

namespace GTP.ViewModels
{
    public class CancellationRecipient : EmailRecipient
    {
        /// <summary>
        /// Computed on each read from the inherited HasValidEmail; stores nothing itself.
        /// </summary>
        public string EmailStatusLabel => HasValidEmail ? "OK" : "FEHLT";
    }
}
