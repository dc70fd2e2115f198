/*
 * Gives an AI assistant three string-returning tools for the user handbook: a chapter list, a
 * keyword search and a chapter reader. Chapters are markdown files in a "Handbuch" folder beside
 * the executable. Search passes the work to HandbookSearchService and formats the hits in groups.
 * Reading finds a file by its number prefix and returns either its heading outline or one
 * section's text. Every tool catches exceptions and returns a German message instead, so the model
 * always gets text it can act on, and the replies name the next call to make.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.AI;
using System.ComponentModel;
using System.IO;

namespace GTP.Services.AI.Tools
{
    /// <summary>
    /// AI function tools for retrieving the user guide (handbook).
    /// The handbook consists of markdown chapter files in a "Handbuch" folder
    /// next to the executable.
    /// </summary>
    public class HandbookTools
    {
        /// <summary>
        /// Caps the number of distinct chapter and section groups listed per search, not the number
        /// of raw hits.
        /// </summary>
        private const int MaxSearchResults = 8;
        /// <summary>
        /// Soft limit for an extracted section: it is checked after each appended line, so the
        /// result can exceed it by one line plus the truncation note.
        /// </summary>
        private const int MaxSectionChars = 6000;

        private readonly HandbookSearchService _searchService;
        private readonly ILogger<HandbookTools> _logger;

        public HandbookTools(HandbookSearchService searchService, ILogger<HandbookTools> logger)
        {
            _searchService = searchService ?? throw new ArgumentNullException(nameof(searchService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Built from the application base directory on every access, so the folder is looked up
        /// anew on each call and nothing is cached.
        /// </summary>
        private static string HandbookPath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Handbuch");

        /// <summary>
        /// Returns the chapter list (number and title).
        /// </summary>
        public string GetChapterOverview()
        {
            try
            {
                // A missing folder gives a readable message rather than an exception.
                if (!Directory.Exists(HandbookPath))
                    return "(Handbuch-Ordner nicht gefunden)";

                // README.md is left out, and the remaining file names are sorted
                // case-insensitively, so zero-padded prefixes such as 06 and 08A come out in
                // chapter order.
                var lines = Directory.GetFiles(HandbookPath, "*.md")
                    .Where(f => !Path.GetFileName(f).Equals("README.md", StringComparison.OrdinalIgnoreCase))
                    .Select(f => Path.GetFileNameWithoutExtension(f))
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .Select(n =>
                    {
                        // "06_Schueler_verwalten" -> "06 = Schueler verwalten"
                        var m = System.Text.RegularExpressions.Regex.Match(n, @"^(\d+[A-Z]?)_(.+)$");
                        // The regex is case-sensitive, so only an uppercase suffix letter counts
                        // as part of the number ("08A_X" gives "08A = X"). Names that don't match,
                        // such as ones without an underscore, are returned unchanged.
                        return m.Success ? $"{m.Groups[1].Value} = {m.Groups[2].Value.Replace('_', ' ')}" : n;
                    });

                return string.Join("\n", lines);
            }
            catch (Exception ex)
            {
                // This overview is also embedded in ReadHandbookChapter's not-found reply, where
                // this fallback text then appears.
                _logger.LogWarning(ex, "Fehler beim Erstellen der Kapitelübersicht");
                return "(Kapitelübersicht nicht verfügbar)";
            }
        }

        /// <summary>
        /// The Description attributes describe the tool and its parameter to the AI model that
        /// calls it.
        /// </summary>
        [Description("Durchsucht das Benutzerhandbuch der Ganztagsplaner-Anwendung nach einem Stichwort. " +
            "Nutze dieses Tool bei Fragen zur Bedienung der Anwendung (Wie mache ich ...?). " +
            "Verwende EIN kurzes deutsches Stichwort (z. B. 'anmelden', 'Import', 'Elternbrief'), keine ganzen Sätze.")]
        public string SearchHandbook(
            [Description("Kurzes Suchwort, z. B. 'Ganztag', 'anmelden', 'Drucken'")] string searchTerm)
        {
            try
            {
                // Blank input is answered with a prompt instead of being passed to the search
                // service.
                if (string.IsNullOrWhiteSpace(searchTerm))
                    return "Bitte ein Suchwort angeben.";

                _logger.LogInformation("🔎 [Tool] SearchHandbook: {Term}", searchTerm);

                // The returned list is extended in place below, so the service must return a
                // mutable list.
                var results = _searchService.SearchHandbook(searchTerm.Trim(), HandbookPath);

                // If a multi-word term produced few hits, also search for each longer word.
                if (results.Count < 3 && searchTerm.Trim().Contains(' '))
                {
                    // Example: "Schüler anmelden" with two hits is also searched as "Schüler" and
                    // as "anmelden". Words of three letters or fewer, such as "wie", are skipped,
                    // and a repeated word is searched once.
                    foreach (var word in searchTerm.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                                   .Where(w => w.Length > 3).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        foreach (var hit in _searchService.SearchHandbook(word, HandbookPath))
                        {
                            // A hit is added only if no existing result has the same file and
                            // line, so overlapping searches don't list a line twice.
                            if (!results.Any(r => r.FilePath == hit.FilePath && r.LineNumber == hit.LineNumber))
                                results.Add(hit);
                        }
                    }
                }

                if (results.Count == 0)
                    return $"Keine Treffer für '{searchTerm}' im Handbuch. Versuche ein anderes, kürzeres Stichwort.";

                // Hits are grouped by chapter and section heading in the order first seen, and
                // only the first eight groups are kept. Each group is shown by its first hit, so
                // several matches in one section collapse into one line.
                var grouped = results
                    .GroupBy(r => (r.ChapterNumber, r.SectionHeading))
                    .Take(MaxSearchResults)
                    .ToList();

                var output = new System.Text.StringBuilder();
                output.AppendLine($"Treffer im Handbuch für '{searchTerm}':");
                foreach (var group in grouped)
                {
                    var first = group.First();
                    // The << and >> markers in the context text are turned into markdown bold
                    // before the text goes into the reply.
                    var context = first.Context.Replace("<<", "**").Replace(">>", "**");
                    output.AppendLine($"- Kapitel {first.ChapterNumber} ({first.ChapterTitle}), Abschnitt \"{first.SectionHeading}\": {context}");
                }
                output.AppendLine();
                output.AppendLine("Für Details: ReadHandbookChapter mit Kapitelnummer und Abschnittsüberschrift aufrufen.");
                return output.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler bei Handbuch-Suche nach '{Term}'", searchTerm);
                return "Die Handbuch-Suche ist momentan nicht verfügbar.";
            }
        }

        [Description("Liest einen Abschnitt aus einem Handbuch-Kapitel. " +
            "Ohne Abschnittsüberschrift wird das Inhaltsverzeichnis des Kapitels mit allen Überschriften geliefert. " +
            "Mit Abschnittsüberschrift wird der vollständige Text dieses Abschnitts geliefert.")]
        public string ReadHandbookChapter(
            [Description("Kapitelnummer, z. B. '06' oder '08A'")] string chapterNumber,
            [Description("Optional: Überschrift des Abschnitts (aus SearchHandbook oder dem Inhaltsverzeichnis)")] string? sectionHeading = null)
        {
            try
            {
                _logger.LogInformation("📖 [Tool] ReadHandbookChapter: {Chapter} / {Section}",
                    chapterNumber, sectionHeading ?? "(Inhaltsverzeichnis)");

                // An unknown chapter is answered with the full chapter list, so the model can
                // retry with a valid number.
                var file = FindChapterFile(chapterNumber);
                if (file == null)
                    return $"Kapitel '{chapterNumber}' wurde nicht gefunden. Gültige Kapitel:\n{GetChapterOverview()}";

                var lines = File.ReadAllLines(file);

                // Without a heading the chapter outline is returned. With one, the section is
                // found by substring match.
                if (string.IsNullOrWhiteSpace(sectionHeading))
                    return BuildTableOfContents(chapterNumber, file, lines);

                return ExtractSection(chapterNumber, lines, sectionHeading);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Lesen von Handbuch-Kapitel {Chapter}", chapterNumber);
                return "Das Handbuch-Kapitel konnte nicht gelesen werden.";
            }
        }

        private static string? FindChapterFile(string chapterNumber)
        {
            if (string.IsNullOrWhiteSpace(chapterNumber) || !Directory.Exists(HandbookPath))
                return null;

            // Trailing underscores are removed because one is appended again for the prefix match.
            // So "06" and "06_" both match "06_Schueler_verwalten.md" but not "06A_...", and "6"
            // matches nothing.
            var normalized = chapterNumber.Trim().TrimEnd('_');
            // If several files share the prefix, the first in directory enumeration order wins,
            // because the files are not sorted here.
            return Directory.GetFiles(HandbookPath, "*.md")
                .FirstOrDefault(f =>
                {
                    var name = Path.GetFileName(f);
                    return name.StartsWith(normalized + "_", StringComparison.OrdinalIgnoreCase);
                });
        }

        private static string BuildTableOfContents(string chapterNumber, string filePath, string[] lines)
        {
            var toc = new System.Text.StringBuilder();
            toc.AppendLine($"Kapitel {chapterNumber} ({Path.GetFileNameWithoutExtension(filePath)}) – Abschnitte:");
            foreach (var line in lines)
            {
                var trimmed = line.TrimStart();
                // Only levels one to three appear: "#### x" fails all three tests because its
                // fourth character is not a space.
                if (trimmed.StartsWith("# ") || trimmed.StartsWith("## ") || trimmed.StartsWith("### "))
                    toc.AppendLine($"- {System.Text.RegularExpressions.Regex.Replace(trimmed, @"^#+\s*", "")}");
            }
            toc.AppendLine();
            toc.AppendLine("Rufe ReadHandbookChapter erneut mit einer dieser Überschriften auf, um den Abschnittstext zu erhalten.");
            return toc.ToString();
        }

        /// <summary>
        /// Returns the first heading whose text contains the requested text, ignoring case, plus
        /// everything below it up to the next heading of the same or a higher level. If no heading
        /// matches, it returns a hint to fetch the outline.
        /// </summary>
        private static string ExtractSection(string chapterNumber, string[] lines, string sectionHeading)
        {
            // Find heading (fuzzy: contains the requested text)
            string target = sectionHeading.Trim();
            int start = -1;
            int headingLevel = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                var trimmed = lines[i].TrimStart();
                // Any level matches here, including deeper headings that the outline leaves out,
                // and no space is required after the hashes.
                var m = System.Text.RegularExpressions.Regex.Match(trimmed, @"^(#+)\s*(.+)$");
                if (m.Success && m.Groups[2].Value.Trim().Contains(target, StringComparison.OrdinalIgnoreCase))
                {
                    start = i;
                    headingLevel = m.Groups[1].Value.Length;
                    break;
                }
            }

            if (start < 0)
                return $"Abschnitt \"{target}\" wurde in Kapitel {chapterNumber} nicht gefunden. " +
                       "Rufe ReadHandbookChapter ohne Abschnitt auf, um das Inhaltsverzeichnis zu sehen.";

            var section = new System.Text.StringBuilder();
            section.AppendLine(lines[start].TrimStart());

            for (int i = start + 1; i < lines.Length; i++)
            {
                // Example: starting at "## Drucken", a later "### Vorschau" stays in the section,
                // while the next "## " or "# " line ends it. Here a space after the hashes is
                // required.
                var m = System.Text.RegularExpressions.Regex.Match(lines[i].TrimStart(), @"^(#+)\s");
                if (m.Success && m.Groups[1].Value.Length <= headingLevel)
                    break; // next section at same or higher level ends this one

                // Body lines keep their indentation; only the heading line was trimmed.
                section.AppendLine(lines[i]);
                if (section.Length > MaxSectionChars)
                {
                    section.AppendLine();
                    section.AppendLine("[... Abschnitt gekürzt ...]");
                    break;
                }
            }

            return section.ToString();
        }
    }
}
