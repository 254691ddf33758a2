namespace GaldaVan.App.ViewModels;

/// <summary>The sidebar pages, in sidebar order.</summary>
public enum NavKey
{
    Home,
    Games,
    Device,
    Effects,
    Presets,
    Settings,
    Diagnostics,
}
