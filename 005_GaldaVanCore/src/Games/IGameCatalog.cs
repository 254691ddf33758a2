namespace GaldaVan.Core.Games;

/// <summary>
/// Single source of truth for the games GaldaVan can officially launch.
/// </summary>
public interface IGameCatalog
{
    /// <summary>
    /// Read-only view; this interface offers no way to add or remove games.
    /// </summary>
    IReadOnlyList<GameCatalogEntry> Games { get; }
}
