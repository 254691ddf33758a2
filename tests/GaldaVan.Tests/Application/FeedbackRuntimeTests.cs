/*
 * Runs FeedbackRuntimeService with the real effects engine, app state and active-preset service,
 * replacing only the belt device, the game telemetry and the preset store with in-memory doubles.
 * The game double hands frames through an unbounded channel that the runtime reads on its own.
 * Tests therefore push frames and poll with Until for published state or sent commands, rather
 * than awaiting processing. The belt double records each command in order and tracks connection,
 * so tests can check what reached the device and whether it was closed. Rig supplies the game and
 * belt through factories and reads the flash gate and the critical-firmware flag as it starts.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;
using Microsoft.Extensions.Logging.Abstractions;
using GaldaVan.Application.Effects;
using GaldaVan.Application.Orchestration;
using GaldaVan.Application.Services;
using GaldaVan.Application.State;
using GaldaVan.Core.Devices;
using GaldaVan.Core.Devices.Firmware;
using GaldaVan.Core.Effects;
using GaldaVan.Core.Presets;
using GaldaVan.Core.Settings;
using GaldaVan.Core.State;
using GaldaVan.Core.Telemetry;
using GaldaVan.Tests.Updates;

namespace GaldaVan.Tests.Application;

/// <summary>The runtime through the real engine, effects, state and preset service; only the belt and the game are doubles.</summary>
public class FeedbackRuntimeTests
{
    [Fact]
    public async Task Session_SendsGearKickPulseAndBrakeIntensity_AndPublishesState()
    {
        var rig = await Rig.StartAsync();
        // Neutral followed by first gear triggers the gear kick, while the 1.0 g brake keeps an
        // intensity up; waiting until the last frame shows in state means both were processed.
        rig.Game.Push(Frame(gear: 0, g: 1.0));
        var last = Frame(gear: 1, g: 1.0);
        rig.Game.Push(last);

        await Until(() => rig.State.Current.LatestTelemetry == last);
        var sent = rig.Belt.Sent.ToArray();
        Assert.Contains(sent, c => c.Type == ShakebeltCommandType.SetIntensity && c.Intensity > 0 && c.SourceEffect == "brakeMotor");
        Assert.Contains(sent, c => c.Type == ShakebeltCommandType.Pulse && c.SourceEffect == "gearChangeKick");
        var s = rig.State.Current;
        Assert.Equal(RuntimeStatus.Running, s.Status);
        Assert.True(s.GameStatus.IsRunning && s.GameStatus.IsSessionActive);
        Assert.Equal("Fake Game", s.GameStatus.DisplayName);
        // The pulse was sent after the brake level, so it is the last command; the firmware
        // version comes from the fake belt's GetStateAsync.
        Assert.Equal(ShakebeltCommandType.Pulse, s.LastCommand.Type);
        Assert.Equal("1.2.0", s.DeviceState.FirmwareVersion);
        await rig.Runtime.StopAsync(default);
    }

    [Fact]
    public async Task SameIntensity_IsNotResent()
    {
        var rig = await Rig.StartAsync();
        // Three frames at 1.0 g produce one send and 1.2 g a second, so an unchanged level is not
        // repeated.
        for (var i = 0; i < 3; i++)
            rig.Game.Push(Frame(g: 1.0));
        var last = Frame(g: 1.2);
        rig.Game.Push(last);

        await Until(() => rig.State.Current.LatestTelemetry == last);
        Assert.Equal(2, rig.Belt.Sent.Count(c => c.Type == ShakebeltCommandType.SetIntensity));
        await rig.Runtime.StopAsync(default);
    }

    [Fact]
    public async Task InactiveSession_SendsStop_AndStaleFrame_SendsSafeStop()
    {
        var rig = await Rig.StartAsync();
        // Two inactive frames give a single Stop. A frame 30 s old, beyond the 3000 ms timeout,
        // then gives a SafeStop tagged "telemetry-stale" and no intensity at all.
        rig.Game.Push(Frame(active: false));
        var idle = Frame(active: false);
        rig.Game.Push(idle);
        await Until(() => rig.State.Current.LatestTelemetry == idle);
        Assert.Single(rig.Belt.Sent, c => c.Type == ShakebeltCommandType.Stop);
        rig.Game.Push(Frame(g: 1.0, at: DateTimeOffset.UtcNow.AddSeconds(-30)));
        await Until(() => rig.Belt.Sent.Any(c => c.Type == ShakebeltCommandType.SafeStop && c.SourceEffect == "telemetry-stale"));
        Assert.DoesNotContain(rig.Belt.Sent, c => c.Type == ShakebeltCommandType.SetIntensity);
        await rig.Runtime.StopAsync(default);
    }

    [Fact]
    public async Task Watchdog_SafeStopsWhenFramesStopWhileEngaged_ThenSameLevelIsSentAgain()
    {
        // With a 1000 ms timeout and no further frames, the watchdog safe-stops and records the
        // error. The same 1.0 g level must then be sent again, since the stop replaced it on the
        // device.
        var rig = await Rig.StartAsync(Preset(telemetryTimeoutMs: 1000));
        rig.Game.Push(Frame(g: 1.0));
        await Until(() => rig.Belt.Sent.Any(c => c.SourceEffect == "telemetry-watchdog"));
        Assert.Equal("Telemetry lost — motor safe-stopped", rig.State.Current.LastError);

        rig.Game.Push(Frame(g: 1.0));
        await Until(() => rig.Belt.Sent.Count(c => c.Type == ShakebeltCommandType.SetIntensity) == 2);
        await rig.Runtime.StopAsync(default);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task StopAndEmergencyStop_SendSafeStopAndDisconnect(bool emergency)
    {
        var rig = await Rig.StartAsync();
        rig.Game.Push(Frame(g: 1.0));
        await Until(() => rig.Belt.Sent.Count > 0);

        if (emergency)
            await rig.Runtime.EmergencyStopAsync();
        else
            await rig.Runtime.StopAsync(default);

        // Both paths must end with SafeStop as the last command, the belt disconnected, the game
        // stopped and the published status Stopped.
        Assert.Equal(ShakebeltCommandType.SafeStop, rig.Belt.Sent.Last().Type);
        Assert.False(rig.Belt.Connected);
        Assert.True(rig.Game.Stopped);
        Assert.Equal(RuntimeStatus.Stopped, rig.State.Current.Status);
        Assert.False(rig.State.Current.DeviceState.IsConnected);
    }

    [Fact]
    public async Task DeviceThatFailsToConnect_LeavesFaultedWithError()
    {
        var rig = new Rig(Preset());
        // The connect exception's message must become LastError, and the game provider is never
        // started.
        rig.Belt.ConnectError = new IOException("The port 'COM9' does not exist.");
        await rig.Runtime.StartAsync(default);

        Assert.Equal(RuntimeStatus.Faulted, rig.State.Current.Status);
        Assert.Equal("The port 'COM9' does not exist.", rig.State.Current.LastError);
        Assert.False(rig.Game.Started);
    }

    [Fact]
    public async Task DeviceFault_EndsSessionAsFaulted()
    {
        var rig = await Rig.StartAsync();
        // Raising FaultReported on the belt must end the session with status Faulted, the fault
        // text as error, a final SafeStop and a disconnect.
        rig.Belt.RaiseFault("ERR CODE=OVERTEMP");

        await Until(() => rig.State.Current.Status == RuntimeStatus.Faulted);
        Assert.Equal("ERR CODE=OVERTEMP", rig.State.Current.LastError);
        Assert.Equal(ShakebeltCommandType.SafeStop, rig.Belt.Sent.Last().Type);
        Assert.False(rig.Belt.Connected);
    }

    [Fact]
    public async Task Start_IsRefusedWhileFlashing_AndFaultsWhenCriticalFirmwareIsPending()
    {
        var rig = new Rig(Preset());
        // While the gate is held, Start returns without even trying to connect; disposing the
        // scope releases it before the next start.
        using (rig.Gate.Enter())
            await rig.Runtime.StartAsync(default);
        Assert.Equal(RuntimeStatus.Stopped, rig.State.Current.Status);
        Assert.Equal(0, rig.Belt.Connects);

        // The runtime reads this flag through the Rig's lambda, so setting it now makes the next
        // start fault with a firmware message.
        rig.CriticalPending = true;
        await rig.Runtime.StartAsync(default);
        Assert.Equal(RuntimeStatus.Faulted, rig.State.Current.Status);
        Assert.Contains("firmware", rig.State.Current.LastError);
        Assert.False(rig.Belt.Connected);
    }

    [Fact]
    public async Task TestPulseWhileIdle_OpensDeviceForOneClampedPulse()
    {
        var rig = new Rig(Preset());
        // The requested 2.0 and 5000 ms come out as 0.85 and the preset's 40 ms limit, and the
        // device opened for the pulse is closed again afterwards.
        await rig.Runtime.SendManualTestPulseAsync(2.0, 5000);

        var pulse = Assert.Single(rig.Belt.Sent);
        Assert.Equal((ShakebeltCommandType.Pulse, 0.85, 40), (pulse.Type, pulse.Intensity, pulse.DurationMs));
        Assert.False(rig.Belt.Connected);
    }

    [Fact]
    public async Task HardwareChange_AppliesIdle_AndReconnectsARunningSession()
    {
        var rig = new Rig(Preset());
        // With no session running, the change is only reported as applied while idle.
        Assert.Equal(HardwareChangeResult.AppliedWhileIdle, await rig.Runtime.ApplyHardwareChangeAsync());

        await rig.Runtime.StartAsync(default);
        var oldBelt = rig.Belt;
        // Swapping Belt works because the runtime gets its device through the () => Belt factory,
        // so the reconnect picks up the new instance while the old one is disconnected.
        rig.Belt = new FakeBelt();
        Assert.Equal(HardwareChangeResult.Applied, await rig.Runtime.ApplyHardwareChangeAsync());
        Assert.False(oldBelt.Connected);
        Assert.True(rig.Belt.Connected);
        Assert.Equal(RuntimeStatus.Running, rig.State.Current.Status);
        await rig.Runtime.StopAsync(default);
    }

    /// <summary>
    /// SmoothingMs 0 makes brake intensity follow each frame at once, and the 40 ms pulse limit is
    /// what the manual test pulse is cut to.
    /// </summary>
    internal static PresetDefinition Preset(int telemetryTimeoutMs = 3000) => new()
    {
        PresetId = "balanced",
        Safety = new SafetySettings { TelemetryTimeoutMs = telemetryTimeoutMs, MaxPulseDurationMs = 40 },
        Effects = new EffectsSettings { BrakeMotor = new BrakeMotorSettings { SmoothingMs = 0 } },
    };

    /// <summary>
    /// Timestamps default to now so frames count as fresh unless a test passes an older time.
    /// </summary>
    private static TelemetryFrame Frame(int gear = 3, double g = 0, bool active = true, DateTimeOffset? at = null) => new()
    {
        GameId = "fake", Timestamp = at ?? DateTimeOffset.UtcNow, IsGameRunning = true, IsSessionActive = active,
        SpeedKmh = 100, LongitudinalG = g, Gear = gear,
    };

    /// <summary>
    /// Polls every 5 ms and fails the test after 10 s instead of hanging.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.ElapsedMilliseconds < 10000, "condition not reached in 10 s");
            await Task.Delay(5);
        }
    }

    private sealed class Rig
    {
        public readonly AppStateService State = new();
        public readonly FlashInProgressGate Gate = new();
        public readonly FakeGame Game = new();
        /// <summary>
        /// Not readonly, so a test can replace the device that the runtime's factory returns.
        /// </summary>
        public FakeBelt Belt = new();
        public bool CriticalPending;
        public readonly FeedbackRuntimeService Runtime;

        public Rig(PresetDefinition preset)
        {
            // Loads the active preset synchronously so presets.Current is set before the engine's
            // lambda first reads it.
            var presets = new ActivePresetService(new PresetRepository(preset), NullLogger<ActivePresetService>.Instance);
            presets.LoadAsync(default).GetAwaiter().GetResult();
            var engine = new EffectsEngine([new GearChangeKickEffect(), new BrakeMotorEffect()], () => presets.Current!);
            Runtime = new FeedbackRuntimeService(engine, () => Game, () => Belt, State, presets, new FakeSettingsStore(),
                NullLogger<FeedbackRuntimeService>.Instance, Gate, () => CriticalPending);
        }

        public static async Task<Rig> StartAsync(PresetDefinition? preset = null)
        {
            var rig = new Rig(preset ?? Preset());
            await rig.Runtime.StartAsync(default);
            Assert.Equal(RuntimeStatus.Running, rig.State.Current.Status);
            return rig;
        }
    }

    private sealed class FakeBelt : IShakebeltDevice
    {
        /// <summary>
        /// The runtime enqueues from its own tasks while the test thread reads, so the queue must
        /// be concurrent.
        /// </summary>
        public readonly ConcurrentQueue<ShakebeltCommand> Sent = new();
        public Exception? ConnectError;
        /// <summary>
        /// Written by the runtime's async work and read by polling tests, hence volatile.
        /// </summary>
        public volatile bool Connected;
        public int Connects;
        public string Mode => "Serial";
        public event EventHandler<string>? FaultReported;

        public Task ConnectAsync(CancellationToken cancellationToken)
        {
            // Counts every attempt, even a failing one, so a test can show that no connect was
            // tried.
            Connects++;
            if (ConnectError is not null) throw ConnectError;
            Connected = true;
            return Task.CompletedTask;
        }

        public Task DisconnectAsync(CancellationToken cancellationToken)
        {
            Connected = false;
            return Task.CompletedTask;
        }

        public Task SendAsync(ShakebeltCommand command, CancellationToken cancellationToken)
        {
            Sent.Enqueue(command);
            return Task.CompletedTask;
        }

        public Task<DeviceState> GetStateAsync(CancellationToken cancellationToken) =>
            Task.FromResult(new DeviceState { IsConnected = Connected, PortName = "COM7", FirmwareVersion = "1.2.0" });

        public void RaiseFault(string message) => FaultReported?.Invoke(this, message);
    }

    private sealed class FakeGame : ITelemetryProvider
    {
        /// <summary>
        /// Unbounded, so Push never waits and TryWrite never drops a frame while the writer is
        /// open.
        /// </summary>
        private readonly Channel<TelemetryFrame> _frames = Channel.CreateUnbounded<TelemetryFrame>();
        public volatile bool Started, Stopped;
        public string GameId => "fake";
        public string DisplayName => "Fake Game";
        public void Push(TelemetryFrame frame) => _frames.Writer.TryWrite(frame);

        public Task StartAsync(CancellationToken cancellationToken)
        {
            Started = true;
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            Stopped = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Yields frames in push order until cancelled; this is the stream the runtime consumes.
        /// </summary>
        public IAsyncEnumerable<TelemetryFrame> ReadFramesAsync(CancellationToken cancellationToken) =>
            _frames.Reader.ReadAllAsync(cancellationToken);
    }

    /// <summary>
    /// Serves only the single given preset, by its id; the listing, saving and deleting members
    /// throw NotSupportedException.
    /// </summary>
    private sealed class PresetRepository(PresetDefinition preset) : IPresetRepository
    {
        public int MaxCustomPresets => 10;
        public Task<PresetDefinition> GetActivePresetAsync(CancellationToken cancellationToken = default) => Task.FromResult(preset);
        public Task<PresetDefinition?> GetPresetAsync(string presetId, CancellationToken cancellationToken = default) =>
            Task.FromResult<PresetDefinition?>(presetId == preset.PresetId ? preset : null);
        public Task<IReadOnlyList<PresetDefinition>> GetAllPresetsAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<PresetDefinition>> GetBuiltInPresetsAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<PresetDefinition>> GetCustomPresetsAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task SaveCustomPresetAsync(PresetDefinition p, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task DeleteCustomPresetAsync(string presetId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task SetActivePresetAsync(string presetId, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public bool IsBuiltInId(string presetId) => false;
    }
}
