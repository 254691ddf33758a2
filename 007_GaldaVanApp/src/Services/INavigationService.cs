using GaldaVan.App.ViewModels;

namespace GaldaVan.App.Services;

/// <summary>Lets a page ask the main window to open another page.</summary>
public interface INavigationService
{
    event EventHandler<NavKey>? NavigationRequested;

    void RequestNavigate(NavKey key);
}
