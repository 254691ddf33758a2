using System.Reflection;

namespace GaldaVan.Infrastructure.Games;

/// <summary>
/// Reads the game catalog from the embedded resource <c>{namespace}.{name}.json</c>.
/// </summary>
public sealed class EmbeddedGameCatalogSource : IGameCatalogSource
{
    private readonly Assembly _assembly;
    private readonly string _resourceName;

    public EmbeddedGameCatalogSource(Assembly assembly, string resourceNamespace, string name)
    {
        _assembly = assembly;
        _resourceName = $"{resourceNamespace}.{name}.json";
    }

    /// <exception cref="FileNotFoundException">The resource is not embedded.</exception>
    public Stream Open() =>
        _assembly.GetManifestResourceStream(_resourceName)
        ?? throw new FileNotFoundException($"Embedded game catalog '{_resourceName}' not found.", _resourceName);
}
