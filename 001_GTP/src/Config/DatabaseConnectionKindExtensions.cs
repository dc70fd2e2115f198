using GTP.Config;

namespace GTP.Config;

/// <summary>
/// Lokalisierte Anzeigenamen fuer <see cref="DatabaseConnectionKind"/> im Ribbon
/// und in Statusmeldungen.
/// </summary>
public static class DatabaseConnectionKindExtensions
{
    /// <summary>
    /// Gibt den gut lesbaren Bezeichner einer <see cref="DatabaseConnectionKind"/>-Sorte
    /// zurueck (z. B. "Lokale Datenbank", "Netzwerklaufwerk", "WebDAV").
    /// </summary>
    public static string GetDisplayName(this DatabaseConnectionKind kind) => kind switch
    {
        DatabaseConnectionKind.Local => "Lokale Datenbank",
        DatabaseConnectionKind.NetworkShare => "Netzwerklaufwerk",
        DatabaseConnectionKind.WebDav => "WebDAV",
        _ => kind.ToString()
    };

    /// <summary>
    /// Kurze Beschreibung des Verbindungstyps fuer die UI (z. B. Ribbon-Tooltips).
    /// </summary>
    public static string GetShortDescription(this DatabaseConnectionKind kind) => kind switch
    {
        DatabaseConnectionKind.Local =>
            "Die Datenbank liegt auf diesem Rechner.",
        DatabaseConnectionKind.NetworkShare =>
            "Gemeinsame Datenbank auf dem Schulserver. Mehrere Arbeitsplätze können gleichzeitig arbeiten.",
        DatabaseConnectionKind.WebDav =>
            "Datenbank in einem WebDAV-/Cloud-Ordner. Geeignet für den Zugriff von außerhalb der Schule.",
        _ => string.Empty
    };

    /// <summary>
    /// Vorteile des Verbindungstyps.
    /// </summary>
    public static string GetAdvantages(this DatabaseConnectionKind kind) => kind switch
    {
        DatabaseConnectionKind.Local =>
            "Immer verfügbar, auch ohne Netzwerk. Schneller Zugriff.",
        DatabaseConnectionKind.NetworkShare =>
            "Alle Kolleginnen und Kollegen arbeiten mit denselben aktuellen Daten.",
        DatabaseConnectionKind.WebDav =>
            "Zugriff auch von außerhalb der Schule, z. B. über einen Cloud-Ordner.",
        _ => string.Empty
    };

    /// <summary>
    /// Nachteile des Verbindungstyps.
    /// </summary>
    public static string GetDisadvantages(this DatabaseConnectionKind kind) => kind switch
    {
        DatabaseConnectionKind.Local =>
            "Die Daten liegen nur auf diesem Rechner und werden nicht automatisch mit dem Kollegium geteilt.",
        DatabaseConnectionKind.NetworkShare =>
            "Es wird eine stabile Verbindung zum Schulserver benötigt.",
        DatabaseConnectionKind.WebDav =>
            "Änderungen werden erst beim Beenden der Anwendung vollständig zum Server übertragen. Gleichzeitiges Arbeiten mehrerer Rechner wird nicht unterstützt.",
        _ => string.Empty
    };

    /// <summary>
    /// Telerik/FontAwesome Icon-Name fuer die UI.
    /// </summary>
    public static string GetIconName(this DatabaseConnectionKind kind) => kind switch
    {
        DatabaseConnectionKind.Local => "Solid_Computer",
        DatabaseConnectionKind.NetworkShare => "Solid_NetworkWired",
        DatabaseConnectionKind.WebDav => "Solid_Globe",
        _ => "Solid_Database"
    };
}
