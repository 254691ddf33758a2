using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GaldaVan.App.ViewModels;

/// <summary>One sidebar entry: the page it opens, its localized title, its icon and whether it is the current page.</summary>
public sealed partial class NavItem : ObservableObject
{
    public NavItem(NavKey key, string titleKey, Geometry icon)
    {
        Key = key;
        TitleKey = titleKey;
        Icon = icon;
    }

    public NavKey Key { get; }

    /// <summary>Localization key of <see cref="Title"/>.</summary>
    public string TitleKey { get; }

    public Geometry Icon { get; }

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private bool _isActive;
}
