/*
 * Contract for querying and switching a single on/off startup setting.
 */
namespace GaldaVan.Core.Hosting;

public interface IStartupService
{
    bool IsEnabled();
    void SetEnabled(bool enabled);
}
