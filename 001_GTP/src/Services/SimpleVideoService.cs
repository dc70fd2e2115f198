using System.Text.Json;
using System.Text.Json.Serialization;

namespace GTP.Services;

/// <summary>
/// A help video as listed in the video configuration.
/// </summary>
public class SimpleVideo
{
    public string Title { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Video file in the Resources folder, played through the WebView2 virtual host.
    /// </summary>
    public string File { get; set; } = string.Empty;

    /// <summary>
    /// A web address to show instead of a local file.
    /// </summary>
    public string Url { get; set; } = string.Empty;

    [JsonIgnore]
    public string EmbedUrl => !string.IsNullOrWhiteSpace(Url)
        ? Url
        : $"https://{SimpleVideoService.VirtualHost}/{Uri.EscapeDataString(File)}";

    public override string ToString() => Title;
}

public interface ISimpleVideoService
{
    Task<List<SimpleVideo>> GetAllVideosAsync();
    Task<List<SimpleVideo>> GetVideosByCategoryAsync(string category);
    Task<List<SimpleVideo>> SearchVideosAsync(string searchText);
    void ReloadVideoConfiguration();
}

/// <summary>
/// Reads the help videos from Resources/videos.json next to the program (a JSON array of
/// {title, category, description, file | url}); the help views serve the Resources folder as
/// https://gtp-video.local/. Without the file there are no videos.
/// </summary>
public class SimpleVideoService : ISimpleVideoService
{
    internal const string VirtualHost = "gtp-video.local";
    private const string AllCategories = "Alle";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly object _lock = new();
    private List<SimpleVideo>? _videos;

    private static string ConfigurationPath =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "videos.json");

    public Task<List<SimpleVideo>> GetAllVideosAsync() => Task.FromResult(Videos.ToList());

    public Task<List<SimpleVideo>> GetVideosByCategoryAsync(string category)
    {
        if (string.IsNullOrWhiteSpace(category) || category == AllCategories)
            return GetAllVideosAsync();

        return Task.FromResult(Videos
            .Where(v => string.Equals(v.Category, category, StringComparison.OrdinalIgnoreCase))
            .ToList());
    }

    /// <summary>
    /// Videos whose title, description or category contains the text (ignoring case); blank text
    /// gives all videos.
    /// </summary>
    public Task<List<SimpleVideo>> SearchVideosAsync(string searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
            return GetAllVideosAsync();

        var term = searchText.Trim();
        return Task.FromResult(Videos
            .Where(v => v.Title.Contains(term, StringComparison.OrdinalIgnoreCase)
                        || v.Description.Contains(term, StringComparison.OrdinalIgnoreCase)
                        || v.Category.Contains(term, StringComparison.OrdinalIgnoreCase))
            .ToList());
    }

    public void ReloadVideoConfiguration()
    {
        lock (_lock)
        {
            _videos = null;
        }
    }

    private List<SimpleVideo> Videos
    {
        get
        {
            lock (_lock)
            {
                return _videos ??= Load();
            }
        }
    }

    private static List<SimpleVideo> Load()
    {
        try
        {
            if (!System.IO.File.Exists(ConfigurationPath))
                return new List<SimpleVideo>();

            var videos = JsonSerializer.Deserialize<List<SimpleVideo>>(System.IO.File.ReadAllText(ConfigurationPath), JsonOptions);
            return videos?.Where(v => v != null && (!string.IsNullOrWhiteSpace(v.File) || !string.IsNullOrWhiteSpace(v.Url))).ToList()
                   ?? new List<SimpleVideo>();
        }
        catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
        {
            Serilog.Log.Warning(ex, "Video-Konfiguration {Path} konnte nicht gelesen werden", ConfigurationPath);
            return new List<SimpleVideo>();
        }
    }
}
