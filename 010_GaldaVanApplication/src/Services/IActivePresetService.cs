using GaldaVan.Core.Presets;

namespace GaldaVan.Application.Services;

public interface IActivePresetService
{
    PresetDefinition? Current { get; }

    /// <summary>Load saved active preset from settings (or create defaults).</summary>
    Task LoadAsync(CancellationToken cancellationToken);

    Task SetActiveAsync(string presetId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The argument is nullable, like Current, so handlers must cope with no active preset.
    /// </summary>
    event EventHandler<PresetDefinition?>? ActivePresetChanged;
}
