/*
 * Builds one tile per catalog entry at construction and keeps that list fixed. The visible Games
 * collection and the filter chips are both derived from it. Selecting a filter clears Games and
 * refills it from the fixed list in catalog order. App state events are posted to the UI thread
 * and mark at most one tile as detected, while localization changes rebuild every label and the
 * subtitle. Dispose unsubscribes from state events and releases each tile's cover.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaldaVan.Application.State;
using GaldaVan.Core.Games;
using GaldaVan.Core.State;
using GaldaVan.Infrastructure.Localization;

namespace GaldaVan.App.ViewModels.Pages;

/// <summary>
/// Page Jeux : grille des simracings supportés, bêta, à venir ou planifiés,
/// avec un filtre. Le jeu détecté s'affiche « en cours de jeu » sur sa tuile.
/// </summary>
public sealed partial class GamesViewModel : ViewModelBase
{
    private readonly IAppStateService _state;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Every tile, built once. Games only holds references into this list, so changing the filter
    /// never recreates tiles, and IsDetected and Cover survive a filter change.
    /// </summary>
    private readonly IReadOnlyList<GameTileViewModel> _all;
    private GameFilter _activeFilter;

    [ObservableProperty]
    private string _subtitle = string.Empty;

    public ObservableCollection<GameTileViewModel> Games { get; } = new();

    public ObservableCollection<GameFilterOption> Filters { get; } = new();

    public GamesViewModel(IGameCatalog catalog, IAppStateService state, ILocalizationService localization)
        : base(localization)
    {
        _state = state;
        _localization = localization;

        // The tiles must exist before BuildFilters counts them, ApplyFilter fills Games and
        // UpdateSubtitle reads the totals.
        _all = catalog.Games.Select(g => new GameTileViewModel(g, localization)).ToList();
        BuildFilters();
        ApplyFilter(GameFilter.All);
        UpdateSubtitle();

        // The handler is subscribed before Current is read, so a change that lands in between is
        // still delivered through OnStateChanged rather than lost.
        _state.StateChanged += OnStateChanged;
        ApplyDetection(_state.Current);
    }

    // Un seul jeu détecté à la fois : la tuile correspondant au GameId courant
    // affiche « en cours de jeu ».
    private void ApplyDetection(AppRuntimeState state)
    {
        // A game that reports an id but is not running counts as not detected, so null clears the
        // flag on every tile.
        var detectedId = state.GameStatus.IsRunning ? state.GameStatus.GameId : null;
        foreach (var g in _all)
        {
            // The match ignores case; a null or empty id leaves every tile undetected.
            g.IsDetected = !string.IsNullOrEmpty(detectedId)
                           && string.Equals(g.Id, detectedId, StringComparison.OrdinalIgnoreCase);
        }
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void SelectFilter(GameFilter filter) => ApplyFilter(filter);

    private void ApplyFilter(GameFilter filter)
    {
        _activeFilter = filter;
        // Only the chip whose Kind equals the requested filter becomes active, so the UI can
        // highlight a single chip.
        foreach (var f in Filters) f.IsActive = f.Kind == filter;

        // Clearing and re-adding keeps the catalog order for whatever subset matches.
        Games.Clear();
        foreach (var game in _all.Where(t => Matches(filter, t.Status)))
            Games.Add(game);
    }

    /// <summary>
    /// An unlisted filter value falls back to showing everything, as All does.
    /// </summary>
    private static bool Matches(GameFilter filter, GameSupportStatus status) => filter switch
    {
        GameFilter.All => true,
        GameFilter.Supported => status == GameSupportStatus.Supported,
        GameFilter.Beta => status == GameSupportStatus.Beta,
        GameFilter.ComingSoon => status == GameSupportStatus.ComingSoon,
        GameFilter.Planned => status == GameSupportStatus.Planned,
        _ => true,
    };

    private void BuildFilters()
    {
        Filters.Clear();
        // All and Supported are always added, even with a count of zero; Beta, ComingSoon and
        // Planned appear only when at least one game has that status. For example, with 10 games
        // and none in beta, no Beta chip is shown.
        Add(GameFilter.All, "games.filter.all", _all.Count);
        Add(GameFilter.Supported, "games.filter.supported", Count(GameSupportStatus.Supported));
        AddIfAny(GameFilter.Beta, "games.filter.beta", Count(GameSupportStatus.Beta));
        AddIfAny(GameFilter.ComingSoon, "games.filter.comingSoon", Count(GameSupportStatus.ComingSoon));
        AddIfAny(GameFilter.Planned, "games.filter.planned", Count(GameSupportStatus.Planned));

        void AddIfAny(GameFilter kind, string key, int count)
        {
            if (count > 0) Add(kind, key, count);
        }
    }

    private void Add(GameFilter kind, string key, int count)
        => Filters.Add(new GameFilterOption(kind, key, count, _localization));

    private int Count(GameSupportStatus status) => _all.Count(t => t.Status == status);

    private void UpdateSubtitle()
    {
        // Le sous-titre compte les jeux supportés, avec le total pour donner l'échelle.
        Subtitle = string.Format(_localization.Get("games.subtitle"),
            Count(GameSupportStatus.Supported), _all.Count);
    }

    protected override void OnLocalizationChanged()
    {
        // Counts stay fixed because the catalog is read once; only the translated text is
        // refreshed.
        foreach (var f in Filters) f.RefreshLabel();
        foreach (var t in _all) t.RefreshLabel();
        UpdateSubtitle();
    }

    private void OnStateChanged(object? sender, AppRuntimeState state)
    {
        // Repasser sur le UI thread avant de toucher les propriétés liées.
        Dispatcher.UIThread.Post(() => ApplyDetection(state));
    }

    public override void Dispose()
    {
        _state.StateChanged -= OnStateChanged;
        // Tiles own their covers; after this the cover bitmaps must not be shown again.
        foreach (var t in _all) t.DisposeCover();
        base.Dispose();
    }
}

public sealed partial class GameFilterOption : ObservableObject
{
    private readonly string _key;
    private readonly ILocalizationService _localization;

    public GameFilter Kind { get; }

    public int Count { get; }

    [ObservableProperty]
    private string _label = string.Empty;

    [ObservableProperty]
    private bool _isActive;

    public GameFilterOption(GameFilter kind, string key, int count, ILocalizationService localization)
    {
        Kind = kind;
        _key = key;
        Count = count;
        _localization = localization;
        RefreshLabel();
    }

    /// <summary>
    /// Produces text such as "All · 12", with the count taken at construction.
    /// </summary>
    public void RefreshLabel() => Label = $"{_localization.Get(_key)} · {Count}";
}

public sealed partial class GameTileViewModel : ObservableObject
{
    // Fonds des tuiles sans jaquette : la couleur porte l'identité du jeu.
    private static readonly string[] Palette =
    {
        "#1A64B0", "#2660A0", "#0E7C6A", "#7A4FB0",
        "#C8412B", "#D07A18", "#1E8E5A", "#3B6EA5",
    };

    private readonly ILocalizationService _localization;

    public string Id { get; }

    public string Name { get; }

    public GameSupportStatus Status { get; }

    /// <summary>Jaquette ; null si aucune image n'a pu être chargée.</summary>
    public Avalonia.Media.Imaging.Bitmap? Cover { get; }

    public bool HasCover => Cover is not null;

    /// <summary>Code court tiré de l'id du jeu.</summary>
    public string ShortCode { get; }

    public Avalonia.Media.IBrush PlaceholderBrush { get; }

    /// <summary>Vrai si le jeu est supporté.</summary>
    public bool IsSupported => Status == GameSupportStatus.Supported;

    public bool ShowBetaTag => Status == GameSupportStatus.Beta;

    public bool ShowClock => Status == GameSupportStatus.ComingSoon;

    /// <summary>
    /// Planned games are drawn dimmed; every other status is fully opaque.
    /// </summary>
    public double TileOpacity => Status == GameSupportStatus.Planned ? 0.55 : 1.0;

    [ObservableProperty]
    private string _statusLabel = string.Empty;

    [ObservableProperty]
    private bool _isDetected;

    public GameTileViewModel(GameCatalogEntry entry, ILocalizationService localization)
    {
        _localization = localization;
        Id = entry.Id;
        Name = entry.Name;
        Status = entry.Status;
        ShortCode = BuildShortCode(entry.Id);
        PlaceholderBrush = BuildPlaceholderBrush(entry.Id, entry.Status);
        // The second argument is true for every status other than Supported. Cover stays null when
        // nothing loads, and HasCover then switches the view to the placeholder.
        Cover = GaldaVan.App.Games.GameCoverImage.TryLoad(entry.Cover, entry.Status != GameSupportStatus.Supported);
        RefreshLabel();
    }

    public void RefreshLabel() => StatusLabel = _localization.Get(StatusKey(Status));

    /// <summary>
    /// Safe to call when no cover was loaded.
    /// </summary>
    public void DisposeCover() => Cover?.Dispose();

    private static string StatusKey(GameSupportStatus status) => status switch
    {
        GameSupportStatus.Supported => "games.status.supported",
        GameSupportStatus.Beta => "games.status.beta",
        GameSupportStatus.ComingSoon => "games.status.comingSoon",
        _ => "games.status.planned",
    };

    /// <summary>« assetto-corsa-competizione » → « ACC » (premières lettres des segments).</summary>
    private static string BuildShortCode(string id)
    {
        // Examples: "iracing" has one segment and gives "IRA"; "f1" gives "F1"; "le-mans-ultimate"
        // gives "LMU". Ids with more than four segments keep only the first four letters, and an
        // empty id yields an empty code.
        var parts = id.Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length <= 1)
        {
            var single = (parts.Length == 1 ? parts[0] : id).ToUpperInvariant();
            return single.Length > 3 ? single[..3] : single;
        }
        return new string(parts.Take(4).Select(p => char.ToUpperInvariant(p[0])).ToArray());
    }

    private static Avalonia.Media.IBrush BuildPlaceholderBrush(string id, GameSupportStatus status)
    {
        // Every non-supported game shares one neutral dark background, so colour marks only
        // supported titles.
        if (status != GameSupportStatus.Supported)
            return new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#242A33"));

        // Couleur stable par jeu (id) pour que la grille ait une identité d'un coup d'œil.
        var hash = id.Aggregate(0, (acc, c) => acc + c);
        // The hash is the sum of the id's character codes, taken modulo the palette size. For "f1"
        // the sum is 102 + 49 = 151, and 151 % 8 = 7 selects "#3B6EA5". Math.Abs keeps the index
        // non-negative if the sum overflows.
        return new Avalonia.Media.SolidColorBrush(
            Avalonia.Media.Color.Parse(Palette[Math.Abs(hash) % Palette.Length]));
    }
}

/// <summary>Exécutable repéré : id du jeu, nom, chemin complet.</summary>
public sealed record LocatedExecutableItem(string GameId, string GameName, string Path);
