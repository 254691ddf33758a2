/*
 * Implements ITrayService with no effect: subscriptions are discarded, so neither event ever
 * fires, and both methods do nothing.
 */
using System;
using GaldaVan.Core.Hosting;

namespace GaldaVan.App.Services;

public sealed class NoopTrayService : ITrayService
{
    public event EventHandler? OpenRequested { add { } remove { } }
    public event EventHandler? ExitRequested { add { } remove { } }

    public void Initialize() { }
    public void ShowBalloon(string title, string message) { }
}
