/*
 * Checks the shipped game catalog file against the GameIds constants. The sorted catalog ids must
 * equal the sorted public static GameIds values minus the fake one, so no id is missing or
 * repeated. Each game also needs a non-blank name, and at least one game must be supported.
 */
using System.Reflection;
using GaldaVan.Core.Games;
using GaldaVan.Core.Telemetry;
using GaldaVan.Infrastructure.Games;

namespace GaldaVan.Tests.Infrastructure;

public sealed class GameCatalogTests
{
    private sealed class FileSource(string path) : IGameCatalogSource
    {
        public Stream Open() => File.OpenRead(path);
    }

    [Fact]
    public void Shipped_catalog_lists_every_game_id_but_fake_once()
    {
        var catalog = new JsonGameCatalog(new FileSource(Path.Combine(TestData.AppResources, "Games", "catalog.json")));

        var expected = typeof(GameIds).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (string)f.GetValue(null)!)
            .Where(id => id != GameIds.Fake)
            .Order();
        Assert.Equal(expected, catalog.Games.Select(g => g.Id).Order());
        Assert.All(catalog.Games, g => Assert.False(string.IsNullOrWhiteSpace(g.Name)));
        Assert.Contains(catalog.Games, g => g.Status == GameSupportStatus.Supported);
    }
}
