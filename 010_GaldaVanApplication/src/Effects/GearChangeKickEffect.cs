/*
 * Emits a single pulse when the reported gear changes to another non-neutral gear, using state
 * kept across frames. The first non-neutral gear seen after a reset fires only if neutral was seen
 * before it, so starting in gear stays silent. A cooldown limits how often pulses can fire.
 */
using GaldaVan.Core.Effects;
using GaldaVan.Core.Presets;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Application.Effects;

/// <summary>
/// One-shot signal when the driver engages a new forward gear or changes gears
/// (including R → 1 on leaving reverse).
/// Neutral frames arm the detector; passing through neutral between picks is OK.
/// </summary>
public sealed class GearChangeKickEffect : IEffectProcessor
{
    private DateTimeOffset _lastTriggerAt = DateTimeOffset.MinValue;
    private int _lastEngagedGear = UnknownGear;
    private bool _observedNeutralSinceEngaged;

    private const int Neutral = 0;
    /// <summary>
    /// int.MinValue marks that no engaged gear has been recorded since construction or Reset.
    /// </summary>
    private const int UnknownGear = int.MinValue;

    public string EffectId => "gearChangeKick";

    public ShakebeltCommand? Process(
        TelemetryFrame currentFrame,
        TelemetryFrame? previousFrame,
        PresetDefinition preset,
        DateTimeOffset now)
    {
        var kick = preset.Effects.GearChangeKick;
        if (!kick.Enabled)
            return null;

        var gear = currentFrame.Gear;
        if (gear == Neutral)
        {
            _observedNeutralSinceEngaged = true;
            return null;
        }

        if (_lastEngagedGear == UnknownGear)
        {
            _lastEngagedGear = gear;
            if (!_observedNeutralSinceEngaged)
                return null;
        }
        else
        {
            if (gear == _lastEngagedGear)
                return null;

            _lastEngagedGear = gear;
        }

        // Cleared on every change, even when the cooldown then blocks the pulse, so a suppressed
        // change is not replayed later.
        _observedNeutralSinceEngaged = false;

        if ((now - _lastTriggerAt).TotalMilliseconds < kick.CooldownMs)
            return null;

        _lastTriggerAt = now;

        var strength = Math.Clamp(kick.Strength, 0, 1);
        return new ShakebeltCommand
        {
            Type = ShakebeltCommandType.Pulse,
            Intensity = strength,
            DurationMs = kick.PulseDurationMs,
            RampUpMs = kick.RampUpMs,
            RampDownMs = kick.RampDownMs,
            SourceEffect = EffectId
        };
    }

    public void Reset()
    {
        _lastTriggerAt = DateTimeOffset.MinValue;
        _lastEngagedGear = UnknownGear;
        _observedNeutralSinceEngaged = false;
    }
}
