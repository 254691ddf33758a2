namespace GaldaVan.App.ViewModels.Pages;

/// <summary>The Games page filters: every game, or one support status.</summary>
public enum GameFilter
{
    All,
    Supported,
    Beta,
    ComingSoon,
    Planned,
}
