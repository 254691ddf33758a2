namespace GaldaVan.Infrastructure.Games;

/// <summary>
/// Indirection over the game catalog data so the catalog service
/// can be exercised in tests without depending on the assembly's executing
/// directory.
/// </summary>
public interface IGameCatalogSource
{
    /// <summary>
    /// Unlike ILocalizationSource.Open, this return type is not nullable.
    /// </summary>
    Stream Open();
}
