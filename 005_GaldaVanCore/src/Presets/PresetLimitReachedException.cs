/*
 * Exception that carries the custom-preset cap it hit, both in its Limit property and in its
 * message text.
 */
namespace GaldaVan.Core.Presets;

/// <summary>Thrown when saving would exceed <see cref="PresetLibrary.MaxCustomPresets"/>.</summary>
public sealed class PresetLimitReachedException : Exception
{
    public int Limit { get; }

    public PresetLimitReachedException(int limit)
        : base($"The maximum of {limit} custom profiles has been reached.")
    {
        Limit = limit;
    }
}
