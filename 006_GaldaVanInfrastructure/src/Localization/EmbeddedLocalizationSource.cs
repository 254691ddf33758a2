using System.Reflection;

namespace GaldaVan.Infrastructure.Localization;

/// <summary>
/// Reads one embedded resource per culture, named <c>{prefix}.{culture}.json</c>
/// (e.g. <c>GaldaVan.App.Resources.Localization.en-US.json</c>).
/// </summary>
public sealed class EmbeddedLocalizationSource : ILocalizationSource
{
    private readonly Assembly _assembly;
    private readonly string _prefix;

    public EmbeddedLocalizationSource(Assembly assembly, string resourcePrefix)
    {
        _assembly = assembly;
        _prefix = resourcePrefix;
    }

    /// <summary>Null when the culture is not shipped.</summary>
    public Stream? Open(string culture) =>
        _assembly.GetManifestResourceStream($"{_prefix}.{culture}.json");
}
