/*
 * Immutable snapshot of the running application: its lifecycle status, game and device state,
 * active preset, newest telemetry frame, last output command and last error text.
 */
using GaldaVan.Core.Devices;
using GaldaVan.Core.Effects;
using GaldaVan.Core.Presets;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Core.State;

public sealed record AppRuntimeState
{
    public RuntimeStatus Status { get; init; } = RuntimeStatus.Stopped;

    public GameStatus GameStatus { get; init; } = new();

    public DeviceState DeviceState { get; init; } = DeviceState.Disconnected("Serial");

    public PresetDefinition ActivePreset { get; init; } = default!;

    public TelemetryFrame? LatestTelemetry { get; init; }

    public ShakebeltCommand LastCommand { get; init; } = ShakebeltCommand.IdleCommand();

    public string LastError { get; init; } = string.Empty;

    /// <summary>
    /// A with-copy keeps this timestamp unless the copy sets it again.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
}
