namespace GaldaVan.Infrastructure.Localization;

public interface ILocalizationService
{
    string CurrentCulture { get; }
    string this[string key] { get; }
    string Get(string key);
    Task LoadAsync(string culture, CancellationToken cancellationToken = default);
    event EventHandler? CultureChanged;
}

/// <summary>
/// Open may return null, so callers must handle a culture that has no data.
/// </summary>
public interface ILocalizationSource
{
    /// <summary>
    /// Returns a stream for the localization data of <paramref name="culture"/>.
    /// </summary>
    Stream? Open(string culture);
}
