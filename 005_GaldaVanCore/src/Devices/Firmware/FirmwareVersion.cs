using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace GaldaVan.Core.Devices.Firmware;

/// <summary>
/// A firmware version as the device and the catalog write it (<c>1.2.0</c>). Ordered by major,
/// minor, then patch; a missing patch reads as 0.
/// </summary>
public sealed class FirmwareVersion : IComparable<FirmwareVersion>, IEquatable<FirmwareVersion>
{
    public FirmwareVersion(int major, int minor, int patch)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
    }

    public int Major { get; }

    public int Minor { get; }

    public int Patch { get; }

    /// <summary>
    /// Accepts <c>major.minor</c> or <c>major.minor.patch</c> of non-negative integers, with an
    /// optional leading <c>v</c>. Blank or any other text fails with a null version.
    /// </summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out FirmwareVersion? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var parts = text.Trim().TrimStart('v', 'V').Split('.');
        if (parts.Length is < 2 or > 3)
            return false;

        var numbers = new int[3];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return false;
        }

        version = new FirmwareVersion(numbers[0], numbers[1], numbers[2]);
        return true;
    }

    public int CompareTo(FirmwareVersion? other)
    {
        if (other is null)
            return 1;
        var major = Major.CompareTo(other.Major);
        if (major != 0)
            return major;
        var minor = Minor.CompareTo(other.Minor);
        return minor != 0 ? minor : Patch.CompareTo(other.Patch);
    }

    public bool Equals(FirmwareVersion? other) => CompareTo(other) == 0;

    public override bool Equals(object? obj) => obj is FirmwareVersion other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch);

    public override string ToString() => $"{Major}.{Minor}.{Patch}";

    public static bool operator >(FirmwareVersion? left, FirmwareVersion? right) =>
        left is not null && left.CompareTo(right) > 0;

    public static bool operator <(FirmwareVersion? left, FirmwareVersion? right) =>
        right is not null && right.CompareTo(left) > 0;
}
