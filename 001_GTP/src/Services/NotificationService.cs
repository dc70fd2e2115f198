/*
 * Shows success, info and warning messages as Telerik desktop alerts whose content is a two-column
 * grid holding a FontAwesome icon next to a title and message. Each public Show method funnels
 * into ShowNotification, which first moves itself onto the dispatcher thread, then builds the
 * content and shows the alert. If showing the alert throws, ShowFallbackNotification either
 * rewrites a given button's label and foreground for durationMs or only logs the text.
 * _pendingFeedback is shared between feedback calls so that a button restored by its timer gets
 * its real original label back, even when feedback overlaps.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Microsoft.Extensions.Logging;
using FontAwesome6;
using FontAwesome6.Fonts;

namespace GTP.Services
{
    /// <summary>
    /// Service für moderne Desktop-Benachrichtigungen
    /// </summary>
    public class NotificationService : INotificationService
    {
        private readonly ILogger<NotificationService> _logger;
        /// <summary>
        /// One entry per element that currently shows fallback feedback, keyed by the element
        /// reference: the value to restore (a string Text for ribbon buttons, an object Content for
        /// plain buttons), the foreground to restore, and the timer that restores them. Entries are
        /// added when feedback starts and removed by the timer's Tick.
        /// </summary>
        private readonly Dictionary<FrameworkElement, (object Original, Brush Foreground, System.Windows.Threading.DispatcherTimer Timer)> _pendingFeedback = new();
        
        public NotificationService(ILogger<NotificationService> logger)
        {
            // Every use of the logger goes through ?., so a null logger only suppresses logging
            // and does not cause exceptions.
            _logger = logger;
        }
        
        /// <summary>
        /// Zeigt eine Erfolgsmeldung
        /// </summary>
        /// <param name="title">Titel der Benachrichtigung</param>
        /// <param name="message">Nachricht</param>
        /// <param name="durationMs">Anzeigedauer in Millisekunden</param>
        public void ShowSuccess(string title, string message, int durationMs = 4000)
        {
            ShowNotification(title, message, NotificationType.Success, durationMs);
        }
        
        /// <summary>
        /// Zeigt eine Erfolgsmeldung; schlägt die Anzeige fehl, erscheint die Rückmeldung am angegebenen Button
        /// </summary>
        /// <param name="title">Titel der Benachrichtigung</param>
        /// <param name="message">Nachricht</param>
        /// <param name="targetElement">Ziel-Element (Button) für die Ersatz-Anzeige</param>
        /// <param name="durationMs">Anzeigedauer in Millisekunden</param>
        public void ShowSuccessNear(string title, string message, FrameworkElement targetElement, int durationMs = 4000)
        {
            // targetElement is only used when the desktop alert fails; on success the button is
            // left untouched.
            ShowNotification(title, message, NotificationType.Success, durationMs, targetElement);
        }
        
        /// <summary>
        /// Zeigt eine Informationsmeldung
        /// </summary>
        /// <param name="title">Titel der Benachrichtigung</param>
        /// <param name="message">Nachricht</param>
        /// <param name="durationMs">Anzeigedauer in Millisekunden</param>
        public void ShowInfo(string title, string message, int durationMs = 3000)
        {
            ShowNotification(title, message, NotificationType.Info, durationMs);
        }
        
        /// <summary>
        /// Zeigt eine Warnmeldung
        /// </summary>
        /// <param name="title">Titel der Benachrichtigung</param>
        /// <param name="message">Nachricht</param>
        /// <param name="durationMs">Anzeigedauer in Millisekunden</param>
        public void ShowWarning(string title, string message, int durationMs = 5000)
        {
            ShowNotification(title, message, NotificationType.Warning, durationMs);
        }
        
        private enum NotificationType
        {
            Success,
            Info,
            Warning
        }
        
        /// <summary>
        /// durationMs serves both as the alert's ShowDuration and, in the fallback, as the interval
        /// of the restore timer. A null targetElement makes the fallback only log the message.
        /// </summary>
        private void ShowNotification(string title, string message, NotificationType type, int durationMs, FrameworkElement targetElement = null)
        {
            try
            {
                // Stelle sicher, dass wir auf dem UI-Thread arbeiten
                if (!Application.Current.Dispatcher.CheckAccess())
                {
                    // Invoke blocks until the call finishes on the dispatcher thread, where
                    // CheckAccess is true, so the method recurses exactly once. Failures inside
                    // that call are handled by its own try/catch and fallback.
                    Application.Current.Dispatcher.Invoke(() => ShowNotification(title, message, type, durationMs, targetElement));
                    return;
                }
                
                // Erstelle das Alert-Element
                var alert = new RadDesktopAlert
                {
                    ShowDuration = durationMs,
                    Content = CreateNotificationContent(title, message, type)
                };
                
                // Zeige den Alert an
                var alertManager = new RadDesktopAlertManager();
                alertManager.ShowAlert(alert, true);
                _logger?.LogDebug($"Notification shown: {type} - {title}");
            }
            catch (Exception ex)
            {
                // Any exception from building the content or showing the alert lands here, so
                // callers of the Show methods do not see alert failures.
                _logger?.LogWarning(ex, "Failed to show RadDesktopAlert, using fallback notification");
                
                // Fallback: Zeige Feedback am Button oder protokolliere die Meldung
                ShowFallbackNotification(title, message, type, durationMs, targetElement);
            }
        }
        
        private Grid CreateNotificationContent(string title, string message, NotificationType type)
        {
            // The 15-unit margin pads the content inside the alert. The first column is sized to
            // the icon, and the star column gives the text all remaining width.
            var grid = new Grid
            {
                Margin = new Thickness(15),
                VerticalAlignment = VerticalAlignment.Center
            };
            
            // Define columns
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The star width bounds the text column, which lets the message TextBlock's Wrap
            // setting break long messages instead of widening the alert.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            
            // Icon basierend auf Typ
            var icon = CreateNotificationIcon(type);
            // The right margin of 15 spaces the icon away from the text column.
            icon.Margin = new Thickness(0, 0, 15, 0);
            icon.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);
            
            // Text content
            var textPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            
            // Each brush is looked up by resource key. If the key is missing or the resource is
            // not a Brush, the as-cast yields null and the fixed color is used instead.
            var titleBlock = new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Foreground = Application.Current.Resources["TextPrimaryBrush"] as Brush ?? new SolidColorBrush(Colors.Black),
                Margin = new Thickness(0, 0, 0, 2),
                TextDecorations = null  // Remove any underline
            };
            
            var messageBlock = new TextBlock
            {
                Text = message,
                FontSize = 12,
                Foreground = Application.Current.Resources["TextSecondaryBrush"] as Brush ?? new SolidColorBrush(Colors.Gray),
                TextWrapping = TextWrapping.Wrap,
                TextDecorations = null  // Remove any underline
            };
            
            textPanel.Children.Add(titleBlock);
            textPanel.Children.Add(messageBlock);
            
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);
            
            return grid;
        }
        
        /// <summary>
        /// The type selects both the glyph and the resource key for its color, with a fixed
        /// fallback color for each. Success, for example, gives a check-circle glyph with
        /// SuccessBrush, or green if that brush is absent.
        /// </summary>
        private ImageAwesome CreateNotificationIcon(NotificationType type)
        {
            var icon = new ImageAwesome
            {
                Width = 32,
                Height = 32,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            
            switch (type)
            {
                case NotificationType.Success:
                    icon.Icon = EFontAwesomeIcon.Solid_CircleCheck;
                    icon.Foreground = Application.Current.Resources["SuccessBrush"] as Brush ?? new SolidColorBrush(Colors.Green);
                    break;
                    
                case NotificationType.Info:
                    icon.Icon = EFontAwesomeIcon.Solid_CircleInfo;
                    icon.Foreground = Application.Current.Resources["InfoBrush"] as Brush ?? new SolidColorBrush(Colors.Blue);
                    break;
                    
                case NotificationType.Warning:
                    icon.Icon = EFontAwesomeIcon.Solid_TriangleExclamation;
                    icon.Foreground = Application.Current.Resources["WarningBrush"] as Brush ?? new SolidColorBrush(Colors.Orange);
                    break;
                    
                default:
                    icon.Icon = EFontAwesomeIcon.Solid_CircleCheck;
                    icon.Foreground = Application.Current.Resources["SuccessBrush"] as Brush ?? new SolidColorBrush(Colors.Green);
                    break;
            }
            
            return icon;
        }
        
        /// <summary>
        /// Any exception in the fallback is logged as an error and not rethrown, so a failing
        /// fallback ends silently apart from the log.
        /// </summary>
        private void ShowFallbackNotification(string title, string message, NotificationType type, int durationMs, FrameworkElement targetElement)
        {
            try
            {
                if (targetElement != null)
                {
                    // Zeige Erfolg am Button
                    ShowElementFeedback(targetElement, GetSuccessText(type), GetTypeColor(type), durationMs);
                }
                else
                {
                    // Fallback: Protokolliere die Meldung
                    ShowStatusBarMessage($"{title}: {message}", durationMs);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Even fallback notification failed");
            }
        }
        
        /// <summary>
        /// RadRibbonButton is tested before Button. Any other element type matches neither branch
        /// and gets no visual feedback at all.
        /// </summary>
        private void ShowElementFeedback(FrameworkElement element, string text, Brush color, int durationMs)
        {
            if (element is RadRibbonButton ribbonButton)
            {
                // The current text and brush are captured before overwriting so the tick handler
                // can restore them after durationMs. If feedback is triggered again before the
                // timer fires, the pending timer is stopped and the first captured values are kept.
                var originalText = ribbonButton.Text;
                var originalForeground = ribbonButton.Foreground;
                if (_pendingFeedback.TryGetValue(ribbonButton, out var pending))
                {
                    pending.Timer.Stop();
                    originalText = (string)pending.Original;
                    originalForeground = pending.Foreground;
                }
                
                ribbonButton.Text = text;
                ribbonButton.Foreground = color;
                
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(durationMs)
                };
                
                timer.Tick += (s, args) =>
                {
                    ribbonButton.Text = originalText;
                    // When the captured foreground is null, the system control-text brush is
                    // applied instead of leaving the foreground unset.
                    ribbonButton.Foreground = originalForeground ?? SystemColors.ControlTextBrush;
                    // Stopping here makes each timer fire only once.
                    timer.Stop();
                    _pendingFeedback.Remove(ribbonButton);
                };
                
                // The indexer overwrites an earlier entry for the same button. For example,
                // feedback at t=0 with 4000 ms saves "Save". A second call at t=1000 stops that
                // timer, keeps "Save" as the value to restore, and the new timer restores it at
                // t=5000.
                _pendingFeedback[ribbonButton] = (originalText, originalForeground, timer);
                timer.Start();
            }
            else if (element is Button stdButton)
            {
                var originalContent = stdButton.Content;
                var originalForeground = stdButton.Foreground;
                // Same overlap handling as the ribbon branch. Here Content is an arbitrary object,
                // so it is kept without a cast and restored as it was, including non-text content.
                if (_pendingFeedback.TryGetValue(stdButton, out var pending))
                {
                    pending.Timer.Stop();
                    originalContent = pending.Original;
                    originalForeground = pending.Foreground;
                }
                
                // Replacing Content discards any custom content until the Tick handler puts the
                // saved object back.
                stdButton.Content = text;
                stdButton.Foreground = color;
                
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(durationMs)
                };
                
                timer.Tick += (s, args) =>
                {
                    stdButton.Content = originalContent;
                    stdButton.Foreground = originalForeground ?? SystemColors.ControlTextBrush;
                    timer.Stop();
                    _pendingFeedback.Remove(stdButton);
                };
                
                _pendingFeedback[stdButton] = (originalContent, originalForeground, timer);
                timer.Start();
            }
        }
        
        private void ShowStatusBarMessage(string message, int durationMs)
        {
            // Als Fallback wird die Meldung protokolliert, sofern ein Hauptfenster existiert
            if (Application.Current.MainWindow != null)
            {
                // The combined "title: message" text is only logged at information level, and only
                // while a main window exists; otherwise nothing is recorded.
                _logger?.LogInformation("Status message: " + message);
            }
        }
        
        private string GetSuccessText(NotificationType type)
        {
            return type switch
            {
                NotificationType.Success => "✓ Erfolgreich",
                NotificationType.Info => "ℹ Information", 
                NotificationType.Warning => "⚠ Warnung",
                _ => "✓ Fertig"
            };
        }
        
        /// <summary>
        /// These are fixed colors, unlike the alert icon, which prefers themed resources. A new
        /// brush is created on every call.
        /// </summary>
        private Brush GetTypeColor(NotificationType type)
        {
            return type switch
            {
                NotificationType.Success => new SolidColorBrush(Colors.Green),
                NotificationType.Info => new SolidColorBrush(Colors.Blue),
                NotificationType.Warning => new SolidColorBrush(Colors.Orange),
                _ => new SolidColorBrush(Colors.Green)
            };
        }
    }
}
