namespace GaldaVan.Core.Effects;

using GaldaVan.Core.Presets;
using GaldaVan.Core.Telemetry;

public interface IEffectProcessor
{
    string EffectId { get; }

    /// <summary>
    /// Receives the previous frame alongside the current one, and the time comes from the caller.
    /// </summary>
    ShakebeltCommand? Process(TelemetryFrame currentFrame, TelemetryFrame? previousFrame, PresetDefinition preset,
        DateTimeOffset now);

    void Reset();
}

public interface IEffectsEngine
{
    ShakebeltCommand? ProcessFrame(TelemetryFrame frame);

    void Reset();
}

public enum ShakebeltCommandType
{
    /// <summary>
    /// None is the zero value, so a default command requests nothing.
    /// </summary>
    None,
    SetIntensity,
    Pulse,
    Stop,
    SafeStop,
    /// <summary>User-requested stop; stop-like, so safety never clamps it.</summary>
    EmergencyStop,
    /// <summary>Liveness check; the device answers PONG.</summary>
    Ping,
    ChannelSpeeds,
}
