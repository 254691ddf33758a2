using System.Text.Json;
using GaldaVan.Core.Settings;
using GaldaVan.Infrastructure.Paths;
using Microsoft.Extensions.Logging;

namespace GaldaVan.Infrastructure.Settings;

/// <summary>
/// <see cref="ISettingsStore"/> over one JSON file in the data root. <see cref="Current"/> is a
/// single live instance that callers may read at any time; every save replaces it whole, so a
/// reader never sees a half-applied update.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    private readonly string _filePath;
    private readonly ILogger<JsonSettingsStore> _logger;
    /// <summary>Serialises saves and updates, so two updates never start from the same snapshot.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile AppSettings _current = AppSettings.CreateDefault();

    public JsonSettingsStore(AppPaths paths, ILogger<JsonSettingsStore> logger)
    {
        _filePath = paths.SettingsFile;
        _logger = logger;
    }

    public AppSettings Current => _current;

    public event EventHandler<AppSettings>? SettingsChanged;

    /// <summary>
    /// A missing file gives defaults; an unreadable or corrupt one is logged and also gives
    /// defaults (the file is left as it is until the next save).
    /// </summary>
    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken)
    {
        AppSettings? loaded = null;
        if (File.Exists(_filePath))
        {
            try
            {
                await using var stream = File.OpenRead(_filePath);
                loaded = await JsonSerializer.DeserializeAsync<AppSettings>(stream, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Settings file {Path} could not be read; using defaults", _filePath);
            }
        }

        _current = (loaded ?? AppSettings.CreateDefault()).Normalize();
        return _current;
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            settings.Normalize();
            await WriteAsync(settings, cancellationToken).ConfigureAwait(false);
            _current = settings;
        }
        finally
        {
            _gate.Release();
        }

        SettingsChanged?.Invoke(this, settings);
    }

    /// <summary>
    /// The callback gets a deep copy of <see cref="Current"/>; what it returns is normalised,
    /// written, and then becomes <see cref="Current"/>. If the write fails, Current is unchanged.
    /// </summary>
    public async Task UpdateAsync(Func<AppSettings, AppSettings> mutate, CancellationToken cancellationToken = default)
    {
        AppSettings updated;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            updated = mutate(_current.Clone()).Normalize();
            await WriteAsync(updated, cancellationToken).ConfigureAwait(false);
            _current = updated;
        }
        finally
        {
            _gate.Release();
        }

        // Raised outside the gate, so a handler may itself update settings.
        SettingsChanged?.Invoke(this, updated);
    }

    /// <summary>Writes to a temporary file and moves it over the old one, so a crash mid-write keeps the old file.</summary>
    private async Task WriteAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        var temp = _filePath + ".tmp";
        await using (var stream = File.Create(temp))
        {
            await JsonSerializer.SerializeAsync(stream, settings, WriteOptions, cancellationToken).ConfigureAwait(false);
        }

        File.Move(temp, _filePath, overwrite: true);
    }
}
