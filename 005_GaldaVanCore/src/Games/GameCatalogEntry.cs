/*
 * Immutable game record: Id, Name and Status must be set at construction; Cover defaults to empty.
 */
namespace GaldaVan.Core.Games;

public sealed record GameCatalogEntry
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public string Cover { get; init; } = string.Empty;

    public required GameSupportStatus Status { get; init; }
}
