/*
 * Relays navigation requests to subscribers of NavigationRequested; with no subscribers, a request
 * is dropped.
 */
using System;
using GaldaVan.App.ViewModels;

namespace GaldaVan.App.Services;

public sealed class NavigationService : INavigationService
{
    public event EventHandler<NavKey>? NavigationRequested;

    public void RequestNavigate(NavKey key) => NavigationRequested?.Invoke(this, key);
}
