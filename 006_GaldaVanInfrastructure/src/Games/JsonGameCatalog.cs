using System.Text.Json;
using System.Text.Json.Serialization;
using GaldaVan.Core.Games;

namespace GaldaVan.Infrastructure.Games;

/// <summary>
/// <see cref="IGameCatalog"/> read once from a JSON document of the form
/// <c>{ "games": [ { "id", "name", "cover", "status" } ] }</c>, status by name
/// (<c>Supported</c>, <c>Beta</c>, <c>ComingSoon</c>, <c>Planned</c>). Entry order is kept.
/// </summary>
public sealed class JsonGameCatalog : IGameCatalog
{
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly Lazy<IReadOnlyList<GameCatalogEntry>> _games;

    public JsonGameCatalog(IGameCatalogSource source)
    {
        _games = new Lazy<IReadOnlyList<GameCatalogEntry>>(() => Load(source));
    }

    public IReadOnlyList<GameCatalogEntry> Games => _games.Value;

    private static IReadOnlyList<GameCatalogEntry> Load(IGameCatalogSource source)
    {
        using var stream = source.Open();
        var document = JsonSerializer.Deserialize<CatalogDocument>(stream, ReadOptions);
        return document?.Games ?? [];
    }

    private sealed class CatalogDocument
    {
        public List<GameCatalogEntry> Games { get; init; } = [];
    }
}
