namespace GTP.Services;

/// <summary>
/// The built-in help topics.
/// </summary>
public interface IHelpContentService
{
    HelpContent GetContent(string contentKey);
    List<HelpSearchResult> SearchContent(string searchTerm);
    List<string> GetAvailableCategories();
    bool IsContentAvailable(string contentKey);
}
