using System.Reflection;

namespace GaldaVan.Infrastructure.Presets;

/// <summary>
/// Reads built-in presets shipped as embedded resources named <c>{prefix}.{presetId}.preset.json</c>.
/// </summary>
public sealed class EmbeddedPresetSource : IPresetSource
{
    private readonly Assembly _assembly;
    private readonly string _prefix;

    public EmbeddedPresetSource(Assembly assembly, string resourcePrefix)
    {
        _assembly = assembly;
        _prefix = resourcePrefix;
    }

    /// <exception cref="FileNotFoundException">No resource exists for the id.</exception>
    public Stream Open(string presetId)
    {
        var name = $"{_prefix}.{presetId}.preset.json";
        return _assembly.GetManifestResourceStream(name)
            ?? throw new FileNotFoundException($"Embedded preset resource '{name}' not found.", name);
    }
}
