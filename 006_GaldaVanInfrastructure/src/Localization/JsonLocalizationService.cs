using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace GaldaVan.Infrastructure.Localization;

/// <summary>
/// <see cref="ILocalizationService"/> over flat JSON files (key -> text), one per culture. A key
/// the loaded culture lacks is returned as is, so a gap shows up on screen instead of failing.
/// </summary>
public sealed class JsonLocalizationService : ILocalizationService
{
    /// <summary>The culture used when the requested one is not shipped.</summary>
    public const string DefaultCulture = "en-US";

    /// <summary>The setting value that follows the operating system's UI language.</summary>
    public const string SystemCulture = "system";

    private readonly ILocalizationSource _source;
    private readonly ILogger<JsonLocalizationService> _logger;
    private volatile IReadOnlyDictionary<string, string> _strings = new Dictionary<string, string>();
    private volatile string _currentCulture = DefaultCulture;

    public JsonLocalizationService(ILocalizationSource source, ILogger<JsonLocalizationService> logger)
    {
        _source = source;
        _logger = logger;
    }

    public string CurrentCulture => _currentCulture;

    public string this[string key] => Get(key);

    public event EventHandler? CultureChanged;

    public string Get(string key) =>
        _strings.TryGetValue(key, out var text) ? text : key;

    /// <summary>
    /// "system" resolves to the OS UI culture when that one is shipped; any culture that is not
    /// shipped falls back to <see cref="DefaultCulture"/>. Raises <see cref="CultureChanged"/>
    /// after every load.
    /// </summary>
    public async Task LoadAsync(string culture, CancellationToken cancellationToken = default)
    {
        var requested = string.IsNullOrWhiteSpace(culture)
            || string.Equals(culture, SystemCulture, StringComparison.OrdinalIgnoreCase)
            ? CultureInfo.CurrentUICulture.Name
            : culture;

        var resolved = requested;
        var stream = string.IsNullOrEmpty(requested) ? null : _source.Open(requested);
        if (stream is null)
        {
            resolved = DefaultCulture;
            stream = _source.Open(DefaultCulture);
        }

        var strings = new Dictionary<string, string>();
        if (stream is null)
        {
            _logger.LogError("No localization data for {Culture} nor {Default}", requested, DefaultCulture);
        }
        else
        {
            await using (stream)
            {
                try
                {
                    strings = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(stream, cancellationToken: cancellationToken)
                        .ConfigureAwait(false) ?? strings;
                }
                catch (JsonException ex)
                {
                    _logger.LogError(ex, "Localization data for {Culture} is not valid JSON", resolved);
                }
            }
        }

        _strings = strings;
        _currentCulture = resolved;
        CultureChanged?.Invoke(this, EventArgs.Empty);
    }
}
