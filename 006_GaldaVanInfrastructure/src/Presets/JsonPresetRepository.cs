using System.Text.Json;
using GaldaVan.Core.Presets;
using GaldaVan.Core.Settings;
using GaldaVan.Infrastructure.Paths;
using Microsoft.Extensions.Logging;

namespace GaldaVan.Infrastructure.Presets;

/// <summary>
/// <see cref="IPresetRepository"/> with the built-in presets from an <see cref="IPresetSource"/>
/// and custom presets as <c>{presetId}.preset.json</c> files in the data root's presets folder.
/// The active preset id lives in the settings. Every preset passes through
/// <see cref="PresetSanitizer"/> when loaded and when saved.
/// </summary>
public sealed class JsonPresetRepository : IPresetRepository
{
    /// <summary>Built-in ids in display order, gentlest first.</summary>
    public static readonly IReadOnlyList<string> BuiltInIds = ["comfort", "balanced", "aggressive"];

    private const string FileSuffix = ".preset.json";
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    private readonly IPresetSource _source;
    private readonly ISettingsStore _settings;
    private readonly string _directory;
    private readonly ILogger<JsonPresetRepository> _logger;
    /// <summary>Serialises writes, so the limit check and the write happen as one step.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IReadOnlyList<PresetDefinition>? _builtIns;

    public JsonPresetRepository(
        IPresetSource source,
        ISettingsStore settings,
        AppPaths paths,
        ILogger<JsonPresetRepository> logger)
    {
        _source = source;
        _settings = settings;
        _directory = paths.PresetsDirectory;
        _logger = logger;
    }

    /// <summary>The Presets page offers up to ten custom profiles.</summary>
    public int MaxCustomPresets => 10;

    public bool IsBuiltInId(string presetId) =>
        BuiltInIds.Contains(presetId, StringComparer.OrdinalIgnoreCase);

    public async Task<IReadOnlyList<PresetDefinition>> GetAllPresetsAsync(CancellationToken cancellationToken = default)
    {
        var builtIns = await GetBuiltInPresetsAsync(cancellationToken).ConfigureAwait(false);
        var customs = await GetCustomPresetsAsync(cancellationToken).ConfigureAwait(false);
        return [.. builtIns, .. customs];
    }

    /// <summary>Loaded once; a resource that is missing or unreadable is logged and skipped.</summary>
    public async Task<IReadOnlyList<PresetDefinition>> GetBuiltInPresetsAsync(CancellationToken cancellationToken = default)
    {
        if (_builtIns is { } cached)
            return cached;

        var list = new List<PresetDefinition>();
        foreach (var id in BuiltInIds)
        {
            try
            {
                await using var stream = _source.Open(id);
                var preset = await JsonSerializer.DeserializeAsync<PresetDefinition>(stream, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                if (preset is not null)
                    list.Add(PresetSanitizer.Sanitize(preset with { PresetId = id, IsBuiltIn = true }));
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                _logger.LogError(ex, "Built-in preset {PresetId} could not be loaded", id);
            }
        }

        _builtIns = list;
        return list;
    }

    /// <summary>
    /// Custom presets oldest first. A file that does not parse, or that claims a built-in id, is
    /// logged and skipped.
    /// </summary>
    public async Task<IReadOnlyList<PresetDefinition>> GetCustomPresetsAsync(CancellationToken cancellationToken = default)
    {
        var list = new List<PresetDefinition>();
        if (!Directory.Exists(_directory))
            return list;

        foreach (var file in Directory.EnumerateFiles(_directory, "*" + FileSuffix))
        {
            var preset = await ReadFileAsync(file, cancellationToken).ConfigureAwait(false);
            if (preset is not null)
                list.Add(preset);
        }

        return list
            .OrderBy(p => p.CreatedUtc ?? DateTimeOffset.MinValue)
            .ThenBy(p => p.PresetId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<PresetDefinition?> GetPresetAsync(string presetId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(presetId))
            return null;

        if (IsBuiltInId(presetId))
        {
            var builtIns = await GetBuiltInPresetsAsync(cancellationToken).ConfigureAwait(false);
            return builtIns.FirstOrDefault(p => string.Equals(p.PresetId, presetId, StringComparison.OrdinalIgnoreCase));
        }

        var path = PathFor(presetId);
        return File.Exists(path) ? await ReadFileAsync(path, cancellationToken).ConfigureAwait(false) : null;
    }

    /// <summary>The preset named in the settings, or <c>balanced</c> when that one is gone.</summary>
    /// <exception cref="InvalidOperationException">Neither preset can be loaded.</exception>
    public async Task<PresetDefinition> GetActivePresetAsync(CancellationToken cancellationToken = default)
    {
        var activeId = _settings.Current.ActivePresetId;
        var preset = await GetPresetAsync(activeId, cancellationToken).ConfigureAwait(false);
        if (preset is not null)
            return preset;

        _logger.LogWarning("Active preset {PresetId} not found; using balanced", activeId);
        return await GetPresetAsync("balanced", cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The built-in 'balanced' preset is missing.");
    }

    /// <summary>
    /// Creates or replaces a custom preset. Replacing an existing one never counts against the
    /// limit.
    /// </summary>
    /// <exception cref="InvalidOperationException">The id is a built-in one.</exception>
    /// <exception cref="PresetLimitReachedException">A new preset would pass <see cref="MaxCustomPresets"/>.</exception>
    public async Task SaveCustomPresetAsync(PresetDefinition preset, CancellationToken cancellationToken = default)
    {
        EnsureCustomId(preset.PresetId);
        var path = PathFor(preset.PresetId);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(path))
            {
                var count = (await GetCustomPresetsAsync(cancellationToken).ConfigureAwait(false)).Count;
                if (count >= MaxCustomPresets)
                    throw new PresetLimitReachedException(MaxCustomPresets);
            }

            var sanitized = PresetSanitizer.Sanitize(preset with { IsBuiltIn = false });
            Directory.CreateDirectory(_directory);
            var temp = path + ".tmp";
            await using (var stream = File.Create(temp))
            {
                await JsonSerializer.SerializeAsync(stream, sanitized, WriteOptions, cancellationToken).ConfigureAwait(false);
            }

            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <exception cref="InvalidOperationException">The id is a built-in one.</exception>
    public async Task DeleteCustomPresetAsync(string presetId, CancellationToken cancellationToken = default)
    {
        EnsureCustomId(presetId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            File.Delete(PathFor(presetId));
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task SetActivePresetAsync(string presetId, CancellationToken cancellationToken = default) =>
        _settings.UpdateAsync(s =>
        {
            s.ActivePresetId = presetId;
            return s;
        }, cancellationToken);

    private void EnsureCustomId(string presetId)
    {
        if (string.IsNullOrWhiteSpace(presetId)
            || presetId.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException($"'{presetId}' is not a valid preset id.", nameof(presetId));
        if (IsBuiltInId(presetId))
            throw new InvalidOperationException($"The built-in preset '{presetId}' cannot be changed.");
    }

    private string PathFor(string presetId) => System.IO.Path.Combine(_directory, presetId + FileSuffix);

    private async Task<PresetDefinition?> ReadFileAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = File.OpenRead(path);
            var preset = await JsonSerializer.DeserializeAsync<PresetDefinition>(stream, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            if (preset is null || string.IsNullOrWhiteSpace(preset.PresetId) || IsBuiltInId(preset.PresetId))
            {
                _logger.LogWarning("Custom preset file {Path} has no usable id; skipped", path);
                return null;
            }

            return PresetSanitizer.Sanitize(preset with { IsBuiltIn = false });
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Custom preset file {Path} could not be read; skipped", path);
            return null;
        }
    }
}
