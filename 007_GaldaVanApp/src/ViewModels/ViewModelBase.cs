using CommunityToolkit.Mvvm.ComponentModel;
using GaldaVan.App.Localization;
using GaldaVan.Infrastructure.Localization;

namespace GaldaVan.App.ViewModels;

/// <summary>
/// Base of every page and window view-model. Exposes the localized strings as <see cref="L"/> for
/// <c>{Binding L[key]}</c> and in code, and follows the localization service's culture changes.
/// </summary>
public abstract class ViewModelBase : ObservableObject, IDisposable
{
    private readonly ILocalizationService _localizationService;
    private bool _disposed;

    protected ViewModelBase(ILocalizationService localization)
    {
        _localizationService = localization;
        L = new LocalizedStrings(localization);
        _localizationService.CultureChanged += OnCultureChanged;
    }

    /// <summary>
    /// Indexer source for localized texts. A new instance is set on each culture change, so
    /// bindings through the indexer read every key again.
    /// </summary>
    public LocalizedStrings L { get; private set; }

    /// <summary>
    /// Called after <see cref="L"/> has changed for a new culture; pages rebuild their own
    /// localized texts here.
    /// </summary>
    protected virtual void OnLocalizationChanged()
    {
    }

    private void OnCultureChanged(object? sender, EventArgs e)
    {
        // The service may raise this off the UI thread; bound properties are set on it.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            ApplyCulture();
        else
            Avalonia.Threading.Dispatcher.UIThread.Post(ApplyCulture);
    }

    private void ApplyCulture()
    {
        if (_disposed) return;
        L = new LocalizedStrings(_localizationService);
        OnPropertyChanged(nameof(L));
        OnLocalizationChanged();
    }

    /// <summary>Stops following culture changes. Overrides unsubscribe their own handlers, then call this.</summary>
    public virtual void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _localizationService.CultureChanged -= OnCultureChanged;
    }
}
