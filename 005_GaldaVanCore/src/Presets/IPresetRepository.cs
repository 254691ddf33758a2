/*
 * Async store of presets split into built-in and custom ones, one of which is marked active.
 * Lookups, saves, deletes and activation take string ids, and IsBuiltInId answers synchronously so
 * callers can tell the kinds apart.
 */
namespace GaldaVan.Core.Presets;

public interface IPresetRepository
{
    int MaxCustomPresets { get; }
    Task<IReadOnlyList<PresetDefinition>> GetAllPresetsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PresetDefinition>> GetBuiltInPresetsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PresetDefinition>> GetCustomPresetsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable result means callers must handle an id that matches no preset.
    /// </summary>
    Task<PresetDefinition?> GetPresetAsync(string presetId, CancellationToken cancellationToken = default);
    Task<PresetDefinition> GetActivePresetAsync(CancellationToken cancellationToken = default);
    Task SaveCustomPresetAsync(PresetDefinition preset, CancellationToken cancellationToken = default);
    Task DeleteCustomPresetAsync(string presetId, CancellationToken cancellationToken = default);
    Task SetActivePresetAsync(string presetId, CancellationToken cancellationToken = default);
    bool IsBuiltInId(string presetId);
}
