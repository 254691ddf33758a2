/*
 * Lists how far support for a game has progressed, with explicit values.
 */
namespace GaldaVan.Core.Games;

public enum GameSupportStatus
{
    Supported = 0,
    Beta = 1,
    ComingSoon = 2,
    Planned = 3,
}
