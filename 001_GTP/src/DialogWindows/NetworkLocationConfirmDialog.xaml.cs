using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using GTP.Extensions;

namespace GTP.DialogWindows;

/// <summary>
///     Dialog for confirming use of a known network location with user choice between three options.
/// </summary>
public partial class NetworkLocationConfirmDialog : Window, INotifyPropertyChanged
    {
    private string _networkPath;

    /// <summary>
    ///     User's choice enum for dialog results
    /// </summary>
    public enum NetworkLocationChoice
        {
        /// <summary>
        /// None is the default, and it is also the result of Cancel.
        /// </summary>
        None,
        UseKnownLocation,
        ChooseDifferent
        }

    /// <summary>
    ///     Initializes a new instance of the NetworkLocationConfirmDialog class.
    /// </summary>
    /// <param name="networkPath">The network path to display</param>
    public NetworkLocationConfirmDialog(string networkPath)
        {
        // The path is stored before InitializeComponent, because UpdateNetworkPathText runs right
        // after and reads it.
        _networkPath = networkPath;
        InitializeComponent();

        // Apply the current theme title bar
        this.ApplyThemeTitleBar();

        // The window binds to itself, so bindings to NetworkPath resolve against this instance.
        DataContext = this;

        // Update the network path text control
        UpdateNetworkPathText();
        }

    /// <summary>
    ///     Updates the network path text in the XAML control
    /// </summary>
    private void UpdateNetworkPathText()
        {
        // The null check guards against the named control not existing yet, since the NetworkPath
        // setter may run before InitializeComponent.
        if (NetworkPathText != null)
            NetworkPathText.Text = _networkPath ?? "";
        }

    /// <summary>
    ///     Gets the user's selected choice.
    /// </summary>
    public NetworkLocationChoice UserChoice { get; private set; } = NetworkLocationChoice.None;

    /// <summary>
    ///     Gets or sets the network path to display.
    /// </summary>
    public string NetworkPath
        {
        get => _networkPath;
        set
            {
            _networkPath = value;
            OnPropertyChanged(nameof(NetworkPath));
            // Besides the notification, the text is written directly to the control so it updates
            // even when the XAML does not bind to NetworkPath.
            UpdateNetworkPathText();
            }
        }

    /// <summary>
    ///     Handles the left mouse button up event for the "Use Known Location" option.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">The event arguments.</param>
    private void UseKnownLocationButton_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        UserChoice = NetworkLocationChoice.UseKnownLocation;
        // Both option handlers return true, so callers must check UserChoice to tell the two
        // options apart.
        DialogResult = true;
        Close();
        }

    /// <summary>
    ///     Handles the left mouse button up event for the "Choose Different Location" option.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">The event arguments.</param>
    private void ChooseDifferentButton_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        UserChoice = NetworkLocationChoice.ChooseDifferent;
        DialogResult = true;
        Close();
        }

    /// <summary>
    ///     Handles the Cancel button click event.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">The event arguments.</param>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
        UserChoice = NetworkLocationChoice.None;
        // Cancel returns false and resets the choice to None, so a false result always means no
        // option was chosen.
        DialogResult = false;
        Close();
        }

    /// <summary>
    ///     Raises the PropertyChanged event
    /// </summary>
    /// <param name="propertyName">The name of the changed property</param>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    /// <summary>
    ///     Event raised when a property changes
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;
    }
