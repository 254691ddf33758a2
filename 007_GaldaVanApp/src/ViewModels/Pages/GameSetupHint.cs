using System;
using System.Collections.Generic;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Infrastructure.Localization;

namespace GaldaVan.App.ViewModels.Pages;

/// <summary>
/// Hint « comment activer la télémétrie » affiché sous le statut jeu quand rien
/// n'est reçu : traduit la raison d'attente du jeu en texte et y ajoute l'étape
/// de configuration propre au jeu (port UDP compris).
/// </summary>
public static class GameSetupHint
{
    /// <summary>Âge maximal d'un statut jeu pour que son hint soit encore affiché.</summary>
    public static readonly TimeSpan MaxStatusAge = TimeSpan.FromSeconds(3);

    /// <summary>Vrai si la dernière frame du jeu date d'au plus <see cref="MaxStatusAge"/>.</summary>
    public static bool IsLive(GameStatus game, DateTimeOffset now)
        => game.LastFrameAt is { } at && now - at <= MaxStatusAge;

    /// <summary>
    /// Jeux dont une étape de configuration est définie (clés <c>game.setup.*</c>) ;
    /// SetupStep renvoie null pour tout autre jeu.
    /// </summary>
    private static readonly HashSet<string> KnownGames = new(StringComparer.OrdinalIgnoreCase)
    {
        "assetto-corsa", "acc", "ac-rally", "ac-evo",
        "iracing", "f1", "dirt-rally", "dirt-4", "wrc", "forza", "automobilista-2",
        "project-cars-2", "raceroom", "rfactor2", "le-mans-ultimate", "richard-burns-rally",
    };

    /// <summary>
    /// The key identifies the hint, for example "UdpNoData|acc|True", and changes whenever the wait
    /// reason, game or detection mode changes. Both parts are empty when no hint applies.
    /// </summary>
    public static (string Key, string Text) Build(
        GameStatus game, TelemetrySettings telemetry, bool statusIsLive, ILocalizationService localization)
    {
        // Statut périmé : aucun hint.
        if (!statusIsLive) return (string.Empty, string.Empty);

        var name = string.IsNullOrEmpty(game.DisplayName)
            ? localization.Get("home.unknownGame")
            : game.DisplayName;
        var port = telemetry.Network.UdpPort;
        // Only these three reasons give an intro. Each format receives the name as {0} and the UDP
        // port as {1}.
        var intro = game.WaitReason switch
        {
            TelemetryWaitReason.UdpPortInUse => string.Format(localization.Get("home.hint.udpPortInUse"), name, port),
            TelemetryWaitReason.UdpNoData => string.Format(localization.Get("home.hint.udpNoData"), name, port),
            TelemetryWaitReason.SharedMemoryUnavailable => string.Format(localization.Get("home.hint.sharedMemory"), name, port),
            _ => null,
        };

        // Jeu choisi manuellement mais pas encore lancé : on explique l'attente.
        if (intro is null && !telemetry.AutoDetectGame && !game.IsRunning
            && telemetry.IsGameForced(game.GameId) && !string.IsNullOrEmpty(game.DisplayName))
        {
            // This is reached only with a non-empty DisplayName, so the unknown-game fallback
            // never appears here.
            intro = string.Format(localization.Get("home.hint.manualWaiting"), name);
        }

        if (intro is null) return (string.Empty, string.Empty);

        // Pas d'étape de configuration quand le port est déjà pris.
        var setupStep = game.WaitReason == TelemetryWaitReason.UdpPortInUse
            ? null
            : SetupStep(game.GameId, port, localization);

        // Games without a setup step get the intro alone.
        var text = setupStep is null ? intro : $"{intro} {setupStep}";
        return ($"{game.WaitReason}|{game.GameId}|{telemetry.AutoDetectGame}", text);
    }

    private static string? SetupStep(string gameId, int port, ILocalizationService localization)
    {
        // Le jeu factice n'a pas d'étape de configuration.
        if (string.IsNullOrEmpty(gameId) || string.Equals(gameId, "fake", StringComparison.OrdinalIgnoreCase))
            return null;

        // The resource key is built from the id, so each entry in KnownGames needs a matching
        // game.setup key that takes the port as {0}.
        return KnownGames.Contains(gameId)
            ? string.Format(localization.Get($"game.setup.{gameId}"), port)
            : null;
    }
}
