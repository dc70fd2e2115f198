/*
 * Collects a pickup person's name, relationship, phone and note in a modal form. The form is
 * either pre-filled from an existing PickupAuthorization or left blank for a new one. On OK the
 * name is checked, and the values are written into that same instance (or a new one) and exposed
 * through Result. The dialog then closes with DialogResult true.
 */
using System.Windows;
using GTP.Entities;
using GTP.Extensions;

namespace GTP.Dialogs;

/// <summary>
/// Dialog zum Hinzufuegen/Bearbeiten einer abholberechtigten Person (Name, Verwandtschaft, Telefon,
/// Notiz).
/// </summary>
public partial class PickupAuthorizationEditDialog : Window
{
    /// <summary>
    /// Null in add mode; in edit mode this is the caller's own object, so OK changes it in place
    /// and Result refers to that same instance.
    /// </summary>
    private readonly PickupAuthorization _entry;

    /// <summary>Das uebergebene oder neu angelegte Entry mit den Formular-Werten.</summary>
    public PickupAuthorization Result { get; private set; }

    /// <param name="owner">Aufrufendes Fenster (zentriert den Dialog darauf).</param>
    /// <param name="entry">Bei null wird ein neues Entry angelegt, sonst das uebergebene bearbeitet.</param>
    public PickupAuthorizationEditDialog(Window owner, PickupAuthorization entry = null)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();

        // Owner ist optional - schlaegt das Setzen fehl (z.B. weil das aufrufende Fenster
        // bereits geschlossen ist), wird ohne Owner weitergemacht.
        try
        {
            this.Owner = owner;
        }
        catch (System.Exception)
        {
            // Owner-Zugriff fehlgeschlagen (Fenster bereits geschlossen).
        }
        // This covers both a null owner and a failed assignment: without an owner the dialog
        // centres on the screen.
        WindowStartupLocation = this.Owner == null
            ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.CenterOwner;

        _entry = entry;
        if (_entry != null)
        {
            Title = "Abholberechtigte Person bearbeiten";
            NameTextBox.Text = _entry.Name;
            RelationshipTextBox.Text = _entry.Relationship;
            PhoneTextBox.Text = _entry.Phone;
            NoteTextBox.Text = _entry.Note;
        }
        else
        {
            Title = "Abholberechtigte Person hinzufügen";
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Name ist Pflicht - alle anderen Felder optional.
        if (string.IsNullOrWhiteSpace(NameTextBox.Text))
        {
            ErrorTextBlock.Visibility = Visibility.Visible;
            NameTextBox.Focus();
            return;
        }

        // Nothing is written to the entry before this point, so cancelling or closing the window
        // leaves an edited entry unchanged and Result null.
        Result = _entry ?? new PickupAuthorization();
        Result.Name = NameTextBox.Text.Trim();
        // Optional fields that are empty or whitespace only are stored as null rather than an
        // empty string, and other values are trimmed, so " Oma " becomes "Oma".
        Result.Relationship = string.IsNullOrWhiteSpace(RelationshipTextBox.Text) ? null : RelationshipTextBox.Text.Trim();
        Result.Phone = string.IsNullOrWhiteSpace(PhoneTextBox.Text) ? null : PhoneTextBox.Text.Trim();
        Result.Note = string.IsNullOrWhiteSpace(NoteTextBox.Text) ? null : NoteTextBox.Text.Trim();

        DialogResult = true;
        Close();
    }
}
