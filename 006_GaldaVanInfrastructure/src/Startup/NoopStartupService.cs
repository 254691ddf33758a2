using GaldaVan.Core.Hosting;

namespace GaldaVan.Infrastructure.Startup;

/// <summary>
/// Used off Windows, where GaldaVan registers no start-up entry: always reports disabled and
/// ignores requests to change that.
/// </summary>
public sealed class NoopStartupService : IStartupService
{
    public bool IsEnabled() => false;

    public void SetEnabled(bool enabled)
    {
        // No start-up mechanism on this platform.
    }
}
