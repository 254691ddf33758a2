/*
 * Wraps a preset definition as one row on the Presets page, resolving its localized name,
 * description and icon once in the constructor. Observable flags hold the row's active, editing
 * and delete-confirm state. Change hooks raise notifications for the computed CanActivate and
 * IsNormalMode so that bindings on them refresh too.
 */
using System;
using System.ComponentModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaldaVan.App.Services;
using GaldaVan.Core.Presets;
using GaldaVan.Infrastructure.Localization;

namespace GaldaVan.App.ViewModels.Pages;

/// <summary>
/// Row view-model carrying the preset definition plus
/// the UI-only flags the Presets page binds to (active highlight,
/// inline-edit / delete-confirm state per custom row).
/// </summary>
public sealed partial class PresetItem : ObservableObject
{
    private const string LeafIcon =
        "M12.67 19a2 2 0 0 0 1.416-.588l6.154-6.172a6 6 0 0 0-8.49-8.49L5.586 9.914A2 2 0 0 0 5 11.328V18a1 1 0 0 0 1 1z " +
        "M16 8 2 22 " +
        "M17.5 15H9";

    private const string ScaleIcon =
        "M16 16 l3 -8 3 8 c-.87.65-1.92 1-3 1 s-2.13-.35-3-1 Z " +
        "M2 16 l3 -8 3 8 c-.87.65-1.92 1-3 1 s-2.13-.35-3-1 Z " +
        "M7 21 h10 M12 3 v18 M3 7 h2 c2 0 5-1 7-2 2 1 5 2 7 2 h2";

    private const string FlameIcon =
        "M8.5 14.5A2.5 2.5 0 0 0 11 12c0-1.38-.5-2-1-3-1.072-2.143-.224-4.054 2-6 .5 2.5 2 4.9 4 6.5 2 1.6 3 3.5 3 5.5a7 7 0 1 1-14 0c0-1.153.433-2.294 1-3a2.5 2.5 0 0 0 2.5 2.5z";

    private const string WandIcon =
        "m21.64 3.64-1.28-1.28a1.21 1.21 0 0 0-1.72 0L2.36 18.64a1.21 1.21 0 0 0 0 1.72l1.28 1.28a1.2 1.2 0 0 0 1.72 0L21.64 5.36a1.2 1.2 0 0 0 0-1.72 " +
        "M14 7l3 3 M5 6v4 M19 14v4 M10 2v2 M7 8H3 M21 16h-4 M11 3H9";

    public PresetDefinition Source { get; }

    public string PresetId => Source.PresetId;
    public string DisplayName { get; }
    public string Description { get; }
    public bool IsBuiltIn => Source.IsBuiltIn;
    public bool IsCustom => !Source.IsBuiltIn;
    public Geometry? Icon { get; }

    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isConfirmingDelete;

    [ObservableProperty]
    private string _editName = string.Empty;

    public PresetItem(PresetDefinition source, string culture, string customSubtitle)
    {
        Source = source;
        // Name and description are read only here with the given culture, so a culture change
        // needs a new PresetItem.
        DisplayName = source.GetDisplayName(culture);
        var raw = source.GetDescription(culture);
        // A custom preset with a null or whitespace description shows customSubtitle instead, but
        // a built-in keeps its raw value even when blank.
        Description = !source.IsBuiltIn && string.IsNullOrWhiteSpace(raw)
            ? customSubtitle
            : raw;
        Icon = BuildIcon(source.PresetId);
    }

    /// <summary>
    /// This is computed, not stored, so OnIsActiveChanged must raise its change notification.
    /// </summary>
    public bool CanActivate => !IsActive;

    /// <summary>
    /// This is true only when the row is neither editing nor confirming a delete, and both hooks
    /// below raise its change notification.
    /// </summary>
    public bool IsNormalMode => !IsEditing && !IsConfirmingDelete;

    partial void OnIsActiveChanged(bool oldValue, bool newValue)
    {
        OnPropertyChanged(nameof(CanActivate));
    }

    partial void OnIsEditingChanged(bool oldValue, bool newValue) =>
        OnPropertyChanged(nameof(IsNormalMode));

    partial void OnIsConfirmingDeleteChanged(bool oldValue, bool newValue) =>
        OnPropertyChanged(nameof(IsNormalMode));

    private static Geometry? BuildIcon(string presetId)
    {
        // The match ignores case, so "Comfort" and "comfort" both get LeafIcon, and any unmatched
        // id gets WandIcon.
        var data = presetId.ToLowerInvariant() switch
        {
            "comfort" => LeafIcon,
            "balanced" => ScaleIcon,
            "aggressive" => FlameIcon,
            _ => WandIcon // custom & everything else
        };

        // If parsing fails, Icon is set to null and the constructor does not throw.
        try
        {
            return Geometry.Parse(data);
        }
        catch
        {
            return null;
        }
    }
}
