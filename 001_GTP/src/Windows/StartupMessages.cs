namespace GTP.Windows;

/// <summary>
/// The encouraging lines shown in the start-up window, one per start in turn.
/// </summary>
public static class StartupMessages
{
    private static readonly string[] Messages =
    {
        "Ihr Einsatz macht den Unterschied!",
        "Gute Planung schafft Zeit für die Kinder.",
        "Jeder Nachmittag zählt – schön, dass Sie ihn gestalten.",
        "Ganztag gelingt im Team.",
        "Ordnung im Plan, Freiraum im Alltag.",
        "Danke für Ihr Engagement für den Ganztag!",
        "Ein guter Plan ist die halbe Betreuung.",
        "Heute schon gelacht? Die Kinder freuen sich auf Sie.",
        "Vielfalt im Angebot, Freude bei den Kindern.",
        "Kleine Schritte, große Wirkung."
    };

    /// <summary>
    /// The message for the stored index (any value, taken modulo the number of messages) and the
    /// index to store for the next start.
    /// </summary>
    public static string GetNextMessage(int currentIndex, out int nextIndex)
    {
        int index = ((currentIndex % Messages.Length) + Messages.Length) % Messages.Length;
        nextIndex = (index + 1) % Messages.Length;
        return Messages[index];
    }
}
