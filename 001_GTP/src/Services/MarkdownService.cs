/*
 * Turns a Markdown file on disk into a complete, styled HTML page for display in a web view. Both
 * public conversion methods read the file, render it with one Markdig pipeline built in the
 * constructor, and hand the fragment to WrapInTemplate. WrapInTemplate adds light or dark CSS
 * chosen from the current configuration and, when a heading is given, a script that scrolls to and
 * highlights that heading. A missing file or a failure while loading returns an error page built
 * through the same template rather than an exception. The theme is read on every call, so the
 * pipeline and the configuration service are the only state kept between calls.
 */
using System;
using System.IO;
using Markdig;
using GTP.Config;

namespace GTP.Services;

/// <summary>
/// Service zur Konvertierung von Markdown zu HTML für die Anzeige im WebViewControl.
/// </summary>
public class MarkdownService
{
    /// <summary>
    /// Built once in the constructor and reused by both conversion methods, so extension setup is
    /// not repeated per file.
    /// </summary>
    private readonly MarkdownPipeline _pipeline;
    /// <summary>
    /// Read only in WrapInTemplate at render time, so a theme change takes effect on the next
    /// conversion without creating a new service.
    /// </summary>
    private readonly IConfigurationService _configurationService;

    /// <summary>
    /// Needs a non-null configuration service, because every page, error pages included, looks up
    /// the theme mode through it.
    /// </summary>
    public MarkdownService(IConfigurationService configurationService)
    {
        // Fails at construction instead of later, when the first page is wrapped and the theme
        // lookup would dereference null.
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));

        // Any extension added here applies to both ConvertToHtml and ConvertToHtmlWithAnchor,
        // since they share this pipeline.
        _pipeline = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .UseAutoLinks()
            .UseTaskLists()
            .UseGenericAttributes()
            .Build();
    }

    /// <summary>
    /// Konvertiert eine Markdown-Datei in HTML.
    /// </summary>
    /// <param name="markdownFilePath">Pfad zur Markdown-Datei</param>
    /// <returns>HTML-String mit integriertem CSS-Styling</returns>
    public string ConvertToHtml(string markdownFilePath)
    {
        // Any exception from reading or rendering is turned into an error page below, so callers
        // get displayable HTML instead of a throw.
        try
        {
            // Checked first so that a missing file gives a specific message naming the file,
            // rather than the generic exception text from the catch block.
            if (!File.Exists(markdownFilePath))
            {
                // Only the file name is shown, not the full path, e.g. "C:\docs\hilfe.md" appears
                // as "hilfe.md".
                return CreateErrorHtml($"Datei nicht gefunden: {Path.GetFileName(markdownFilePath)}");
            }

            // The whole file is loaded into memory at once; its encoding is detected by
            // File.ReadAllText, with UTF-8 assumed otherwise.
            var markdownContent = File.ReadAllText(markdownFilePath);
            // Produces only an HTML body fragment without html, head or style elements; those come
            // from WrapInTemplate.
            var htmlContent = Markdown.ToHtml(markdownContent, _pipeline);
            // No section is passed, so the page gets no scroll script and opens at the top.
            return WrapInTemplate(htmlContent, Path.GetFileName(markdownFilePath));
        }
        catch (Exception ex)
        {
            // The exception message is shown to the reader inside the error page; the exception
            // itself is not rethrown or logged here.
            return CreateErrorHtml($"Fehler beim Laden: {ex.Message}");
        }
    }

    /// <summary>
    /// Konvertiert eine Markdown-Datei in HTML und scrollt zu einer bestimmten Überschrift.
    /// </summary>
    /// <param name="markdownFilePath">Pfad zur Markdown-Datei</param>
    /// <param name="sectionHeading">Text der Überschrift zum Scrollen (z.B. "1 Anmelden")</param>
    /// <returns>HTML-String mit integriertem CSS-Styling und JavaScript-Scroll-Funktion</returns>
    public string ConvertToHtmlWithAnchor(string markdownFilePath, string sectionHeading)
    {
        // Same flow as ConvertToHtml, except the heading text is forwarded so the finished page
        // scrolls to it after loading.
        try
        {
            // A missing file yields the same error page as in ConvertToHtml, and the requested
            // heading is dropped.
            if (!File.Exists(markdownFilePath))
            {
                // Error pages carry no scroll script, because CreateErrorHtml calls WrapInTemplate
                // without a section.
                return CreateErrorHtml($"Datei nicht gefunden: {Path.GetFileName(markdownFilePath)}");
            }

            // Read the same way as in ConvertToHtml; both methods render the file afresh on each
            // call.
            var markdownContent = File.ReadAllText(markdownFilePath);
            // Heading text in the rendered fragment is what the injected script later compares
            // against sectionHeading, after trimming surrounding whitespace.
            var htmlContent = Markdown.ToHtml(markdownContent, _pipeline);
            // An empty or null sectionHeading here produces the same page as ConvertToHtml,
            // because WrapInTemplate skips the script for it.
            return WrapInTemplate(htmlContent, Path.GetFileName(markdownFilePath), sectionHeading);
        }
        catch (Exception ex)
        {
            // Also reached if the heading or file name causes a failure while the template is
            // built, since WrapInTemplate runs inside this try.
            return CreateErrorHtml($"Fehler beim Laden: {ex.Message}");
        }
    }

    /// <summary>
    /// Gibt CSS-Styles basierend auf dem aktuellen Theme zurück.
    /// </summary>
    /// <param name="isDarkMode">True für Dark Mode, False für Light Mode</param>
    /// <returns>CSS-String mit passenden Farben</returns>
    private string GetThemeStyles(bool isDarkMode)
    {
        // Dark Mode Farben
        if (isDarkMode)
        {
            // Both style sets give the same layout, fonts, sizes and spacing; they differ only in
            // colors, so a layout change must be made in both strings to keep the themes in step.
            return @"
        body { 
            font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
            padding: 30px 50px;
            background: #1E1E1E;
            color: #FFFFFF;
            line-height: 1.7;
            max-width: 1200px;
            margin: 0 auto;
        }
        
        /* Headings */
        h1 { 
            color: #FFFFFF; 
            border-bottom: 3px solid #009688; 
            padding-bottom: 12px;
            margin-top: 0;
            margin-bottom: 24px;
            font-size: 32px;
            font-weight: 600;
        }
        
        h2 { 
            color: #E0E0E0; 
            border-bottom: 2px solid #3A3A3A; 
            padding-bottom: 8px;
            padding-top: 20px;
            margin-top: 36px;
            margin-bottom: 18px;
            font-size: 26px;
            font-weight: 600;
        }
        
        h3 { 
            color: #00BCD4; 
            margin-top: 24px;
            margin-bottom: 12px;
            font-size: 20px;
            font-weight: 600;
        }
        
        h4 {
            color: #B0B0B0;
            margin-top: 18px;
            margin-bottom: 10px;
            font-size: 16px;
            font-weight: 600;
        }
        
        /* Paragraphs */
        p {
            margin: 12px 0;
            text-align: justify;
            color: #FFFFFF;
        }
        
        /* Lists */
        ul, ol {
            margin: 12px 0;
            padding-left: 30px;
            color: #FFFFFF;
        }
        
        li {
            margin: 6px 0;
            line-height: 1.6;
        }
        
        /* Code */
        code {
            background: #2D2D2D;
            color: #FF6B6B;
            padding: 2px 6px;
            border-radius: 3px;
            font-family: 'Consolas', 'Courier New', monospace;
            font-size: 90%;
        }
        
        pre {
            background: #2D2D2D;
            color: #E0E0E0;
            padding: 16px;
            border-radius: 6px;
            overflow-x: auto;
            margin: 16px 0;
            line-height: 1.5;
            border: 1px solid #3A3A3A;
        }
        
        pre code {
            background: transparent;
            color: #E0E0E0;
            padding: 0;
        }
        
        /* Blockquotes */
        blockquote {
            border-left: 4px solid #009688;
            padding-left: 20px;
            margin: 20px 0;
            color: #B0B0B0;
            font-style: italic;
            background: #252525;
            padding: 15px 15px 15px 20px;
            border-radius: 0 4px 4px 0;
        }
        
        /* Tables */
        table {
            border-collapse: collapse;
            width: 100%;
            margin: 20px 0;
            box-shadow: 0 2px 4px rgba(0,0,0,0.3);
        }
        
        th, td {
            border: 1px solid #3A3A3A;
            padding: 12px;
            text-align: left;
            color: #FFFFFF;
        }
        
        th {
            background: #009688;
            color: white;
            font-weight: 600;
        }
        
        tr:nth-child(even) {
            background: #252525;
        }
        
        tr:hover {
            background: #2A2A2A;
        }
        
        /* Links */
        a {
            color: #00BCD4;
            text-decoration: none;
            border-bottom: 1px solid transparent;
            transition: border-color 0.2s;
        }
        
        a:hover {
            border-bottom-color: #00BCD4;
        }
        
        /* Horizontal Rules */
        hr {
            border: none;
            border-top: 2px solid #3A3A3A;
            margin: 32px 0;
        }
        
        /* Special formatted paragraphs */
        p strong:first-child {
            display: block;
            margin-bottom: 8px;
        }
        
        /* Scrollbar Styling */
        ::-webkit-scrollbar {
            width: 12px;
        }
        
        ::-webkit-scrollbar-track {
            background: #252525;
            border-radius: 10px;
        }
        
        ::-webkit-scrollbar-thumb {
            background: #3A3A3A;
            border-radius: 10px;
        }
        
        ::-webkit-scrollbar-thumb:hover {
            background: #4A4A4A;
        }";
        }
        
        // Light Mode Farben (Standard)
        return @"
        body { 
            font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
            padding: 30px 50px;
            background: #FFFFFF;
            color: #2C3E50;
            line-height: 1.7;
            max-width: 1200px;
            margin: 0 auto;
        }
        
        /* Headings */
        h1 { 
            color: #2C3E50; 
            border-bottom: 3px solid #009688; 
            padding-bottom: 12px;
            margin-top: 0;
            margin-bottom: 24px;
            font-size: 32px;
            font-weight: 600;
        }
        
        h2 { 
            color: #34495E; 
            border-bottom: 2px solid #BDC3C7; 
            padding-bottom: 8px;
            padding-top: 20px;
            margin-top: 36px;
            margin-bottom: 18px;
            font-size: 26px;
            font-weight: 600;
        }
        
        h3 { 
            color: #00796B; 
            margin-top: 24px;
            margin-bottom: 12px;
            font-size: 20px;
            font-weight: 600;
        }
        
        h4 {
            color: #5D6D7E;
            margin-top: 18px;
            margin-bottom: 10px;
            font-size: 16px;
            font-weight: 600;
        }
        
        /* Paragraphs */
        p {
            margin: 12px 0;
            text-align: justify;
        }
        
        /* Lists */
        ul, ol {
            margin: 12px 0;
            padding-left: 30px;
        }
        
        li {
            margin: 6px 0;
            line-height: 1.6;
        }
        
        /* Code */
        code {
            background: #ECF0F1;
            color: #E74C3C;
            padding: 2px 6px;
            border-radius: 3px;
            font-family: 'Consolas', 'Courier New', monospace;
            font-size: 90%;
        }
        
        pre {
            background: #2C3E50;
            color: #ECF0F1;
            padding: 16px;
            border-radius: 6px;
            overflow-x: auto;
            margin: 16px 0;
            line-height: 1.5;
        }
        
        pre code {
            background: transparent;
            color: #ECF0F1;
            padding: 0;
        }
        
        /* Blockquotes */
        blockquote {
            border-left: 4px solid #009688;
            padding-left: 20px;
            margin: 20px 0;
            color: #555;
            font-style: italic;
            background: #F8F9FA;
            padding: 15px 15px 15px 20px;
            border-radius: 0 4px 4px 0;
        }
        
        /* Tables */
        table {
            border-collapse: collapse;
            width: 100%;
            margin: 20px 0;
            box-shadow: 0 2px 4px rgba(0,0,0,0.1);
        }
        
        th, td {
            border: 1px solid #BDC3C7;
            padding: 12px;
            text-align: left;
        }
        
        th {
            background: #009688;
            color: white;
            font-weight: 600;
        }
        
        tr:nth-child(even) {
            background: #F8F9FA;
        }
        
        tr:hover {
            background: #E8F5E9;
        }
        
        /* Links */
        a {
            color: #00796B;
            text-decoration: none;
            border-bottom: 1px solid transparent;
            transition: border-color 0.2s;
        }
        
        a:hover {
            border-bottom-color: #00796B;
        }
        
        /* Horizontal Rules */
        hr {
            border: none;
            border-top: 2px solid #ECF0F1;
            margin: 32px 0;
        }
        
        /* Special formatted paragraphs */
        p strong:first-child {
            display: block;
            margin-bottom: 8px;
        }
        
        /* Scrollbar Styling */
        ::-webkit-scrollbar {
            width: 12px;
        }
        
        ::-webkit-scrollbar-track {
            background: #F1F1F1;
            border-radius: 10px;
        }
        
        ::-webkit-scrollbar-thumb {
            background: #BDC3C7;
            border-radius: 10px;
        }
        
        ::-webkit-scrollbar-thumb:hover {
            background: #95A5A6;
        }";
    }

    /// <summary>
    /// Umschließt den Markdown-Inhalt mit HTML-Template und CSS-Styling.
    /// </summary>
    /// <param name="content">Der HTML-Inhalt</param>
    /// <param name="fileName">Name der Datei für den Titel</param>
    /// <param name="scrollToSection">Optional: Überschrift zum Scrollen (z.B. "1 Anmelden")</param>
    /// <returns>Vollständiges HTML-Dokument</returns>
    private string WrapInTemplate(string content, string fileName, string? scrollToSection = null)
    {
        // Bestimme Theme-Modus
        var isDarkMode = _configurationService.Configuration.SelectedThemeMode == ThemeMode.Dark;
        
        // Escape special characters in section heading for JavaScript
        var scrollScript = string.Empty;
        // Null or empty means no script element is emitted and the head holds only the style
        // block; in the script text below, doubled braces become single braces in the output
        // because the string is interpolated.
        if (!string.IsNullOrEmpty(scrollToSection))
        {
            // The heading is placed inside single-quoted JavaScript string literals, so each
            // apostrophe gets a backslash; e.g. Kind's Plan becomes Kind\'s Plan and the literal
            // still closes where intended.
            var escapedSection = scrollToSection.Replace("'", "\\'");
            // The script runs on load so all headings exist. An exact match anywhere wins; the
            // first heading that only contains the text is used when no exact match exists. The 20 px offset
            // keeps the heading below the top edge. The highlight fades over 2 s and is then
            // removed.
            scrollScript = $@"
    <script>
        window.addEventListener('load', function() {{
            // Try to find the section by exact text match
            var headings = document.querySelectorAll('h1, h2, h3, h4');
            var targetHeading = null;
            
            for (var i = 0; i < headings.length; i++) {{
                var headingText = headings[i].textContent.trim();
                var searchText = '{escapedSection}';
                
                // Try exact match first
                if (headingText === searchText) {{
                    targetHeading = headings[i];
                    break;
                }}
                
                // Remember the first partial match (contains)
                if (!targetHeading && headingText.indexOf(searchText) !== -1) {{
                    targetHeading = headings[i];
                }}
            }}
            
            if (targetHeading) {{
                // Scroll to heading with offset for better visibility
                var offsetTop = targetHeading.offsetTop - 20;
                window.scrollTo({{
                    top: offsetTop,
                    behavior: 'smooth'
                }});
                
                // Highlight the section temporarily (theme-aware)
                targetHeading.style.backgroundColor = '{(isDarkMode ? "#3A3A00" : "#FFF9C4")}';
                targetHeading.style.transition = 'background-color 2s ease-out';
                
                setTimeout(function() {{
                    targetHeading.style.backgroundColor = '';
                }}, 2000);
                
                console.log('Scrolled to section: ' + targetHeading.textContent);
            }} else {{
                console.warn('Section not found: {escapedSection}');
            }}
        }});
    </script>";
        }

        // Hole Theme-spezifische CSS-Styles
        var cssStyles = GetThemeStyles(isDarkMode);

        // The title shows the file name, e.g. "Ganztagsplaner Handbuch - hilfe.md", and the script
        // is placed after the style block inside head, where it only registers a load handler and
        // does no work until the page has loaded.
        return $@"<!DOCTYPE html>
<html>
<head>
    <meta charset='utf-8'>
    <meta name='viewport' content='width=device-width, initial-scale=1.0'>
    <title>Ganztagsplaner Handbuch - {fileName}</title>
    <style>{cssStyles}
    </style>{scrollScript}
</head>
<body>
{content}
</body>
</html>";
    }

    /// <summary>
    /// Erstellt eine Fehlermeldungs-HTML-Seite mit Theme-Support.
    /// </summary>
    private string CreateErrorHtml(string errorMessage)
    {
        // The inline colors stay the same in both themes, while the page background and body text
        // still follow the theme through WrapInTemplate; the message is either "Datei nicht
        // gefunden: name" or "Fehler beim Laden: " plus the exception text.
        var errorContent = $@"
<div style='text-align: center; padding: 50px;'>
    <h2 style='color: #E74C3C;'>Fehler beim Laden des Handbuchs</h2>
    <p>{errorMessage}</p>
    <p style='color: #7F8C8D; font-size: 14px;'>Bitte kontaktieren Sie den Support, falls das Problem weiterhin besteht.</p>
</div>";

        // Passing "Fehler" as the file name gives the title "Ganztagsplaner Handbuch - Fehler",
        // and no section argument means the error page never scrolls.
        return WrapInTemplate(errorContent, "Fehler");
    }
}
