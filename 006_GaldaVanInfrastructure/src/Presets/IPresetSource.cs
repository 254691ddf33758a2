namespace GaldaVan.Infrastructure.Presets;

/// <summary>
/// Indirection over the preset data so the registry can
/// be tested without depending on the executing directory.
/// </summary>
public interface IPresetSource
{
    /// <summary>
    /// Each preset id is opened separately, and the result is not nullable.
    /// </summary>
    Stream Open(string presetId);
}
