/*
 * Keeps the active preset in memory, backed by the repository, and raises ActivePresetChanged each
 * time the held preset is replaced. LoadAsync reads the stored active preset and falls back to the
 * preset with id "balanced" when none is found. SetActiveAsync saves the new choice before
 * swapping it in.
 */
namespace GaldaVan.Application.Services;

using Microsoft.Extensions.Logging;
using GaldaVan.Core.Presets;

public sealed class ActivePresetService : IActivePresetService
{
    private readonly IPresetRepository _repository;
    private readonly ILogger<ActivePresetService> _logger;
    /// <summary>
    /// Volatile, so Current on other threads sees the latest reference without a lock.
    /// </summary>
    private volatile PresetDefinition? _current;

    public PresetDefinition? Current => _current;

    public event EventHandler<PresetDefinition>? ActivePresetChanged;

    public ActivePresetService(IPresetRepository repository, ILogger<ActivePresetService> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        var preset = await _repository.GetActivePresetAsync(cancellationToken).ConfigureAwait(false);
        if (preset is null)
        {
            _logger.LogWarning("Active preset not found, falling back to balanced");
            preset = await _repository.GetPresetAsync("balanced", cancellationToken).ConfigureAwait(false);
        }

        // If both the active and the fallback lookups return null, Current keeps its previous
        // value (null on first load) and no event fires.
        if (preset is not null)
        {
            _current = preset;
            ActivePresetChanged?.Invoke(this, preset);
        }
    }

    public async Task SetActiveAsync(string presetId, CancellationToken cancellationToken)
    {
        var preset = await _repository.GetPresetAsync(presetId, cancellationToken).ConfigureAwait(false);
        if (preset is null)
        {
            _logger.LogWarning("Preset {PresetId} not found", presetId);
            return;
        }

        // The choice is saved before the in-memory swap, so if this write throws, Current and
        // listeners stay unchanged.
        await _repository.SetActivePresetAsync(presetId, cancellationToken).ConfigureAwait(false);
        _current = preset;
        ActivePresetChanged?.Invoke(this, preset);
    }
}
