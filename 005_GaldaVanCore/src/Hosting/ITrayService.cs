/*
 * Tray contract: set up, show balloon messages, raise open/exit requests.
 */
namespace GaldaVan.Core.Hosting;

public interface ITrayService
{
    void Initialize();
    void ShowBalloon(string title, string message);
    event EventHandler OpenRequested;
    event EventHandler ExitRequested;
}
