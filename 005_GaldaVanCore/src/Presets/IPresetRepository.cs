namespace GaldaVan.Core.Presets;

public interface IPresetRepository
{
    /// <summary>
    /// Cap on stored custom presets, separate from the built-in set.
    /// </summary>
    int MaxCustomPresets { get; }
    Task<IReadOnlyList<PresetDefinition>> GetAllPresetsAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<PresetDefinition>> GetBuiltInPresetsAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<PresetDefinition>> GetCustomPresetsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Nullable for unknown ids, whereas GetActivePresetAsync is declared non-null.
    /// </summary>
    Task<PresetDefinition?> GetPresetAsync(string presetId, CancellationToken cancellationToken);
    Task<PresetDefinition> GetActivePresetAsync(CancellationToken cancellationToken);
    Task SaveCustomPresetAsync(PresetDefinition preset, CancellationToken cancellationToken);
    Task DeleteCustomPresetAsync(string presetId, CancellationToken cancellationToken);
    Task SetActivePresetAsync(string presetId, CancellationToken cancellationToken);
    bool IsBuiltInId(string presetId);
}
