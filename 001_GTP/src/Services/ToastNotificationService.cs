/*
 * Keeps one application-wide list of toast notifications and removes each one again after its own
 * duration. The Show methods differ only in type and default seconds (4, 4, 5 and 6) and all go
 * through ShowNotification. ShowNotification adds the entry and starts a DispatcherTimer whose
 * tick removes it by Id. Every change to the collection is marshalled onto the application's
 * dispatcher thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace GTP.Services;

/// <summary>
/// Service for managing toast notifications throughout the application.
/// </summary>
public class ToastNotificationService
{
    #region Singleton Pattern

    private static ToastNotificationService? _instance;
    private static readonly object _lock = new object();

    public static ToastNotificationService Instance
    {
        get
        {
            // This is double-checked locking: the outer test skips the lock once the instance
            // exists, and the ??= inside the lock ensures only one instance is created when
            // threads race.
            if (_instance == null)
            {
                lock (_lock)
                {
                    _instance ??= new ToastNotificationService();
                }
            }
            return _instance;
        }
    }

    #endregion

    #region Properties

    /// <summary>
    /// The collection is observable, so bound views update as toasts are added and removed; it is
    /// changed only inside Dispatcher.Invoke.
    /// </summary>
    public ObservableCollection<ToastNotification> Notifications { get; }

    #endregion

    #region Constructor

    private ToastNotificationService()
    {
        Notifications = new ObservableCollection<ToastNotification>();
    }

    #endregion

    #region Public Methods

    public void ShowInfo(string title, string message, int durationSeconds = 4)
    {
        ShowNotification(title, message, ToastType.Info, durationSeconds);
    }

    public void ShowSuccess(string title, string message, int durationSeconds = 4)
    {
        ShowNotification(title, message, ToastType.Success, durationSeconds);
    }

    public void ShowWarning(string title, string message, int durationSeconds = 5)
    {
        ShowNotification(title, message, ToastType.Warning, durationSeconds);
    }

    public void ShowError(string title, string message, int durationSeconds = 6)
    {
        ShowNotification(title, message, ToastType.Error, durationSeconds);
    }

    /// <summary>
    /// Unknown or already removed Ids are ignored, so removing a toast manually before its timer
    /// fires makes the later timed removal a no-op.
    /// </summary>
    public void RemoveNotification(Guid id)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            var notification = Notifications.FirstOrDefault(n => n.Id == id);
            if (notification != null)
            {
                Notifications.Remove(notification);
            }
        });
    }

    public void ClearAll()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            Notifications.Clear();
        });
    }

    #endregion

    #region Private Methods

    private void ShowNotification(string title, string message, ToastType type, int durationSeconds)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            var notification = new ToastNotification
            {
                Id = Guid.NewGuid(),
                Title = title,
                Message = message,
                Type = type,
                Timestamp = DateTime.Now
            };

            Notifications.Add(notification);

            // Auto-remove after duration
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(durationSeconds)
            };

            // The timer is stopped in its first tick, so each toast is removed at most once by its
            // timer; the tick runs on the dispatcher thread.
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                RemoveNotification(notification.Id);
            };

            timer.Start();
        });
    }

    #endregion
}

#region Toast Notification Classes

/// <summary>
/// Id is the key that RemoveNotification matches on, and Timestamp records the local time at
/// creation.
/// </summary>
public class ToastNotification
{
    public Guid Id { get; set; }
    public string Title { get; set; }
    public string Message { get; set; }
    public ToastType Type { get; set; }
    public DateTime Timestamp { get; set; }
}
#endregion
