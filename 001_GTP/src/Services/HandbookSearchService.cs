using System.Text.RegularExpressions;

namespace GTP.Services;

/// <summary>
/// One line of the handbook that contains the search term.
/// </summary>
public class HandbookSearchResult
{
    public string FilePath { get; set; } = string.Empty;
    /// <summary>Chapter number from the file name, e.g. "04A".</summary>
    public string ChapterNumber { get; set; } = string.Empty;
    public string ChapterTitle { get; set; } = string.Empty;
    /// <summary>Text of the heading the line belongs to (without '#').</summary>
    public string SectionHeading { get; set; } = string.Empty;
    /// <summary>1-based line number in the chapter file.</summary>
    public int LineNumber { get; set; }
    /// <summary>The line around the hit, each occurrence of the term marked as &lt;&lt;term&gt;&gt;.</summary>
    public string Context { get; set; } = string.Empty;
    /// <summary>The same text without the marks, for display.</summary>
    public string ContextSnippet { get; set; } = string.Empty;
}

/// <summary>
/// Full-text search over the handbook chapters (Markdown files "NN_TITEL.md" in the handbook
/// folder). The term is found anywhere in a line, ignoring case; hits come in chapter and line order.
/// </summary>
public class HandbookSearchService
{
    private const int MaxContextLength = 160;

    public List<HandbookSearchResult> SearchHandbook(string searchTerm, string handbookFolder)
    {
        var results = new List<HandbookSearchResult>();
        var term = searchTerm?.Trim();
        if (string.IsNullOrEmpty(term) || !Directory.Exists(handbookFolder))
            return results;

        var files = Directory.GetFiles(handbookFolder, "*.md")
            .Where(f => !Path.GetFileName(f).Equals("README.md", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase);

        foreach (var file in files)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            var m = Regex.Match(name, @"^(\d+[A-Z]?)_(.+)$");
            var number = m.Success ? m.Groups[1].Value : name;
            var lines = File.ReadAllLines(file);
            var title = lines.Select(HeadingText).FirstOrDefault(h => h != null)
                        ?? (m.Success ? m.Groups[2].Value.Replace('_', ' ') : name);

            var section = title;
            for (int i = 0; i < lines.Length; i++)
            {
                section = HeadingText(lines[i]) ?? section;
                if (lines[i].IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                var snippet = Snippet(lines[i], term);
                results.Add(new HandbookSearchResult
                {
                    FilePath = file,
                    ChapterNumber = number,
                    ChapterTitle = title,
                    SectionHeading = section,
                    LineNumber = i + 1,
                    ContextSnippet = snippet,
                    Context = Regex.Replace(snippet, Regex.Escape(term), hit => $"<<{hit.Value}>>", RegexOptions.IgnoreCase)
                });
            }
        }

        return results;
    }

    /// <summary>
    /// The text of a Markdown heading line ("## 3 Drucken" gives "3 Drucken"), or null.
    /// </summary>
    private static string? HeadingText(string line)
    {
        var m = Regex.Match(line.TrimStart(), @"^#+\s+(.+?)\s*#*\s*$");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// The line without leading Markdown marks and emphasis, cut to about 160 characters around the
    /// first hit ("…" where text was cut).
    /// </summary>
    private static string Snippet(string line, string term)
    {
        var text = Regex.Replace(line.Trim(), @"^(#+|[-*+>]|\d+\.)\s+", "");
        text = text.Replace("**", "").Replace("__", "").Replace("`", "");
        if (text.Length <= MaxContextLength)
            return text;

        var hit = Math.Max(0, text.IndexOf(term, StringComparison.OrdinalIgnoreCase));
        var start = Math.Max(0, Math.Min(hit - MaxContextLength / 2, text.Length - MaxContextLength));
        var cut = text.Substring(start, MaxContextLength);
        return (start > 0 ? "…" : "") + cut + (start + MaxContextLength < text.Length ? "…" : "");
    }
}
