/*
 * Tests how the telemetry provider registry binds a game: forced by id, found through a running
 * process, or idling under the auto id. It also covers a status-only provider and lookup by name.
 * A stub serves as both descriptor and provider, with a fixed running state and an endless stream
 * of frames tagged with its id at 88 km/h. A frame therefore shows which game was bound and
 * whether game data came through. Each registry gets its own settings store over a temporary root.
 */
using System.Runtime.CompilerServices;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Infrastructure.Settings;
using GaldaVan.Infrastructure.Telemetry;
using Microsoft.Extensions.Logging.Abstractions;

namespace GaldaVan.Tests.Infrastructure;

public sealed class TelemetryProviderRegistryTests : IDisposable
{
    /// <summary>A game whose provider yields frames stamped with its id.</summary>
    private sealed class Game(string id, bool running) : ITelemetryProviderDescriptor, ITelemetryProvider
    {
        public string GameId => id;
        public string DisplayNameKey => "telemetry.game." + id;
        public string DisplayName => id.ToUpperInvariant();
        public TelemetryTransport Transport => TelemetryTransport.Udp;
        public bool NeedsUdpConfig => true;
        public bool IsGameRunning() => running;
        /// <summary>
        /// Returning itself means the provider the registry hands out is this stub, so its id and
        /// upper-case display name reach the test directly.
        /// </summary>
        public ITelemetryProvider Create(TelemetrySettings settings) => this;
        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public async IAsyncEnumerable<TelemetryFrame> ReadFramesAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                yield return new TelemetryFrame { GameId = id, IsGameRunning = true, IsSessionActive = true, SpeedKmh = 88 };
                await Task.Yield();
            }
        }
    }

    private readonly TempRoot _root = new();

    public void Dispose() => _root.Dispose();

    private TelemetryProviderRegistry NewRegistry(params Game[] games) => new(
        games,
        NullLogger<TelemetryProviderRegistry>.Instance,
        new JsonSettingsStore(_root.Paths, NullLogger<JsonSettingsStore>.Instance));

    /// <summary>
    /// Returns the first frame with the display name read after start; stop runs with an
    /// uncancelled token so it still completes when the five-second guard has fired.
    /// </summary>
    private static async Task<(TelemetryFrame Frame, string DisplayName)> FirstFrameAsync(ITelemetryProvider provider)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await provider.StartAsync(cts.Token);
        try
        {
            await foreach (var frame in provider.ReadFramesAsync(cts.Token))
                return (frame, provider.DisplayName);
            throw new InvalidOperationException("no frame");
        }
        finally
        {
            await provider.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task Forced_game_is_bound_even_when_another_runs()
    {
        var registry = NewRegistry(new Game("a", running: true), new Game("b", running: false));
        // The preferred id is upper case while the game is registered as b, so forced binding must
        // ignore case; game a is running but auto-detection is off.
        var settings = new TelemetrySettings { AutoDetectGame = false, PreferredGameId = "B" };

        var (frame, name) = await FirstFrameAsync(registry.Create(settings));

        Assert.Equal("b", frame.GameId);
        Assert.Equal(88, frame.SpeedKmh);
        Assert.Equal("B", name);
    }

    [Fact]
    public async Task Auto_detect_binds_the_running_game_and_idles_as_auto_without_one()
    {
        var registry = NewRegistry(new Game("a", running: false), new Game("b", running: true));
        Assert.True(registry.IsAnyGameRunning());

        // A default TelemetrySettings binds the running game, and so does asking explicitly for
        // the id auto.
        Assert.Equal("b", (await FirstFrameAsync(registry.Create(new TelemetrySettings()))).Frame.GameId);
        Assert.Equal("b", (await FirstFrameAsync(registry.Create("auto", new TelemetrySettings()))).Frame.GameId);

        var idle = NewRegistry(new Game("a", running: false));
        Assert.False(idle.IsAnyGameRunning());
        // With no game running the provider still yields frames, stamped auto and marked not
        // running, instead of ending the stream.
        var (frame, _) = await FirstFrameAsync(idle.Create(new TelemetrySettings()));
        Assert.Equal("auto", frame.GameId);
        Assert.False(frame.IsGameRunning);
    }

    [Fact]
    public async Task Status_only_provider_reports_the_process_without_game_data()
    {
        var registry = NewRegistry(new Game("a", running: true));

        // Speed 0 and no active session show that the status-only provider reports the detected
        // process but never passes on the game's own frames, which carry 88 km/h and an active
        // session.
        var (frame, name) = await FirstFrameAsync(registry.CreateStatusOnly(new TelemetrySettings()));

        Assert.Equal("a", frame.GameId);
        Assert.True(frame.IsGameRunning);
        Assert.False(frame.IsSessionActive);
        Assert.Equal(0, frame.SpeedKmh);
        Assert.Equal("A", name);
    }

    [Fact]
    public void Named_game_is_found_or_rejected()
    {
        var registry = NewRegistry(new Game("a", running: false));

        // Lookup by name ignores case; Find returns null for an unknown id, while Create throws
        // ArgumentException for it.
        Assert.Equal("a", registry.Create("A", new TelemetrySettings()).GameId);
        Assert.Null(registry.Find("nope"));
        Assert.Throws<ArgumentException>(() => registry.Create("nope", new TelemetrySettings()));
    }
}
