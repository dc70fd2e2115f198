/*
 * Three e-mail actions for the selected students. Each e-mail handler gets IEmailService from the
 * app's service provider, stops with a message when it is missing or not configured, and
 * otherwise opens a modal dialog owned by this view's window.
 */
using FontAwesome6;
using FontAwesome6.Fonts;
using GTP.Dialogs;
using GTP.Entities;
using GTP.Helpers;
using GTP.Models;
using GTP.Printer;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using GTP.Types;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace GTP.Views
{
    public partial class StudentView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Turns the loading indicator off first, then checks SMTP before any code work or dialog.
        /// </summary>
        private async Task SendOnlineRegistrationEmails(List<Student> students)
        {
            if (ViewModel != null)
                ViewModel.IsLoading = false;
            try
            {
                App app = Application.Current as App;
                IEmailService emailService = app?.ServiceProvider?.GetService<IEmailService>();
                if (emailService == null || !emailService.IsConfigured())
                {
                    DialogService.ShowError("E-Mail-Versand ist nicht konfiguriert.\n\nBitte gehen Sie zu Administration > E-Mail-Konfiguration und richten Sie SMTP ein.", "SMTP nicht konfiguriert");
                    return;
                }
                // GetRequiredService throws when a service is not registered; that exception is
                // caught below and shown to the user. Codes are generated for all students before
                // the dialog opens, so every recipient has one to send.
                StudentCodeManagementService codeManagementService = app?.ServiceProvider?.GetRequiredService<StudentCodeManagementService>();
                IDataService dataService = app?.ServiceProvider?.GetRequiredService<IDataService>();
                if (codeManagementService != null && dataService != null)
                    await codeManagementService.EnsureAllStudentsHaveCodesAsync(dataService);
                // Every passed student becomes a recipient, with no e-mail filtering here; a null
                // BCC address is passed as an empty string.
                new SendOnlineCodesEmailDialog(
                    new ObservableCollection<EmailRecipient>(students.Select(s => new EmailRecipient() { Student = s })),
                    emailService,
                    _logger,
                    ViewModel.Configuration,
                    ViewModel.Configuration.SmtpTestMode,
                    ViewModel.Configuration.SmtpBccEmail ?? "")
                {
                    Owner = Window.GetWindow(this)
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                // Any failure, whether in code generation or in the dialog, is logged and shown
                // with its message.
                _logger?.LogError(ex, "Fehler beim Online-Code-Versand");
                DialogService.ShowError("Fehler beim Online-Code-Versand:\n" + ex.Message, "Fehler");
            }
        }

        /// <summary>
        /// Checks run in order: SMTP configured, required school data complete, and at least one
        /// selected student with a valid parent address. The PDF is built only after all three
        /// pass.
        /// </summary>
        private async Task SendParentDocumentsEmails(List<Student> students)
        {
            if (ViewModel != null)
                ViewModel.IsLoading = false;
            try
            {
                // E-mail sending must be configured first
                App app = Application.Current as App;
                IEmailService emailService = app?.ServiceProvider?.GetService<IEmailService>();
                if (emailService == null || !emailService.IsConfigured())
                {
                    DialogService.ShowError("E-Mail-Versand ist nicht konfiguriert.\n\nBitte gehen Sie zu Administration > E-Mail-Konfiguration und richten Sie SMTP ein.", "SMTP nicht konfiguriert");
                    return;
                }
                // Required fields of the parent PDF: checked locally
                List<string> missingFields = new SchoolInfoTemplateService(ViewModel.Configuration).GetMissingRequiredFields();
                if (missingFields.Count > 0)
                {
                    DialogService.ShowInfo("Vor dem Versand der Elterndokumente fehlen noch folgende Pflichtangaben (unter Administration → Schuldaten):\n\n• " + string.Join("\n• ", missingFields) + "\n\nBitte erfassen Sie die fehlenden Angaben zuerst.", "Pflichtangaben fehlen");
                    return;
                }
                // Only offer students with a valid e-mail address
                List<Student> emailStudents = students.Where(s => ParentEmailHelper.HasAnyValid(s.Email)).ToList();
                if (emailStudents.Count == 0)
                {
                    DialogService.ShowInfo("Unter den ausgewählten Kindern sind keine mit hinterlegter E-Mail-Adresse vorhanden.\n\nBitte pflegen Sie zunächst E-Mail-Adressen in der Schülerverwaltung.", "Keine E-Mail-Adressen");
                    return;
                }
                // The PDF is generated on a background thread with Task.Run while the loading
                // message is shown, so the UI thread stays free.
                ViewModel.IsLoading = true;
                ViewModel.LoadingMessage = "Elterndokumente werden als PDF erstellt...";
                byte[] pdfBytes = null;
                await Task.Run(() => pdfBytes = ParentDocumentPdfBuilder.BuildCombinedPdf(ViewModel.Configuration, ViewModel.LicenceOwner));
                ViewModel.IsLoading = false;
                // A null or empty result is reported as an error, and no dialog opens.
                if (pdfBytes == null || pdfBytes.Length == 0)
                {
                    DialogService.ShowError("Das PDF konnte nicht erstellt werden. Bitte prüfen Sie die Schuldaten und versuchen Sie es erneut.", "PDF-Fehler");
                    return;
                }
                // The generated bytes are attached under the file name Elterndokumente.pdf.
                new SendParentDocumentsEmailDialog(
                    new ObservableCollection<EmailRecipient>(emailStudents.Select(s => new EmailRecipient() { Student = s })),
                    emailService,
                    _logger,
                    ViewModel.Configuration,
                    ViewModel.Configuration.SmtpTestMode,
                    ViewModel.Configuration.SmtpBccEmail ?? "",
                    pdfBytes,
                    "Elterndokumente.pdf")
                {
                    Owner = Window.GetWindow(this)
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Fehler beim Elterndokumente-Versand");
                DialogService.ShowError("Fehler beim Elterndokumente-Versand:\n" + ex.Message, "Fehler");
            }
            finally
            {
                // Also turns the indicator off when generation or the dialog throws, since the
                // reset after Task.Run is skipped in that case.
                if (ViewModel != null)
                    ViewModel.IsLoading = false;
            }
        }

        /// <summary>
        /// The plain e-mail action only needs SMTP to be configured; it runs no data checks and
        /// generates no attachment.
        /// </summary>
        private async Task SendParentLetterEmails(List<Student> students)
        {
            if (ViewModel != null)
                ViewModel.IsLoading = false;
            try
            {
                App app = Application.Current as App;
                IEmailService emailService = app?.ServiceProvider?.GetService<IEmailService>();
                if (emailService == null || !emailService.IsConfigured())
                {
                    DialogService.ShowError("E-Mail-Versand ist nicht konfiguriert.\n\nBitte gehen Sie zu Administration > E-Mail-Konfiguration und richten Sie SMTP ein.", "SMTP nicht konfiguriert");
                    return;
                }
                // All passed students are offered as recipients in the preview dialog, with test
                // mode and BCC taken from the configuration.
                new SendEmailPreviewDialog(
                    new ObservableCollection<EmailRecipient>(students.Select(s => new EmailRecipient() { Student = s })),
                    emailService,
                    _logger,
                    ViewModel.Configuration,
                    ViewModel.Configuration.SmtpTestMode,
                    ViewModel.Configuration.SmtpBccEmail ?? "")
                {
                    Owner = Window.GetWindow(this)
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Fehler beim E-Mail-Versand");
                DialogService.ShowError("Fehler beim E-Mail-Versand:\n" + ex.Message, "Fehler");
            }
        }
    }
}
