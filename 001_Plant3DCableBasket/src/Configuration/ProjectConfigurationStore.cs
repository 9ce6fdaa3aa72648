using System.Text;

namespace Plant3DCableBasket.Configuration;

/// <summary>The project's route configuration, kept as JSON in the project folder.</summary>
public sealed class ProjectConfigurationStore
{
    public const string FileName = "CableTrayConfiguration.json";
    private readonly string _folder;

    public ProjectConfigurationStore(string folder) => _folder = folder;

    private string Path => System.IO.Path.Combine(_folder, FileName);

    /// <summary>The saved configuration, or <paramref name="fallback"/> when the project has none yet.</summary>
    public RouteConfiguration Load(RouteConfiguration fallback) =>
        File.Exists(Path) ? ConfigurationJson.Parse(File.ReadAllText(Path, Encoding.UTF8)) : fallback;
}
