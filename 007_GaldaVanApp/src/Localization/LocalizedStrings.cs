using GaldaVan.Infrastructure.Localization;

namespace GaldaVan.App.Localization;

/// Indexer-style source for XAML bindings of the form <c>{Binding [key]}</c>; each lookup is forwarded
/// to the localization service.
public sealed class LocalizedStrings
{
    private readonly ILocalizationService _service;

    public LocalizedStrings(ILocalizationService service)
    {
        _service = service;
    }

    /// <summary>
    /// No caching. Each binding evaluation calls the service, so a missing key shows whatever Get
    /// returns.
    /// </summary>
    public string this[string key] => _service.Get(key);
}
