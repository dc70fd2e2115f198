/*
 * Holds plain data for help topics and for search hits over them; every list property starts
 * empty, so newly built objects carry empty collections rather than null.
 */
using System.Collections.Generic;

namespace GTP.Services;

/// <summary>
/// Help content structure
/// </summary>
public class HelpContent
{
    public string Key { get; set; }
    public string Title { get; set; }
    public string Category { get; set; }
    public List<HelpSection> Sections { get; set; } = new();
    public List<string> Keywords { get; set; } = new();
}

/// <summary>
/// Help search result
/// </summary>
public class HelpSearchResult
{
    public string ContentKey { get; set; }
    public string Title { get; set; }
    public string Category { get; set; }
    public string Preview { get; set; }
    public double Relevance { get; set; }
    /// <summary>
    /// Begins empty, so matched terms can be added without creating the list first.
    /// </summary>
    public List<string> MatchedTerms { get; set; } = new();
}
