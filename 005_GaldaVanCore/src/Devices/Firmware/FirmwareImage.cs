namespace GaldaVan.Core.Devices.Firmware;

/// <summary>The MCU facts a flash needs: signature, sizes and the bootloader's baud rates.</summary>
public sealed record BoardProfile
{
    /// <summary>Packed 3-byte AVR signature, e.g. <c>0x1E9587</c> for the ATmega32U4.</summary>
    public int ExpectedSignature { get; init; }

    /// <summary>Flash bytes available to the application below the bootloader.</summary>
    public int ApplicationBytes { get; init; }

    public int FlashPageBytes { get; init; }

    public int BootloaderBaud { get; init; }

    /// <summary>Opening and closing the application port at this baud resets into the bootloader.</summary>
    public int TouchResetBaud { get; init; }
}

/// <summary>One firmware binary from the catalog.</summary>
public sealed record FirmwareImage
{
    public required string ProductCode { get; init; }

    public required FirmwareVersion Version { get; init; }

    /// <summary>Application bytes starting at flash address 0.</summary>
    public byte[] Data { get; init; } = [];

    /// <summary>Lower-case hex SHA-256 the catalog publishes for <see cref="Data"/>.</summary>
    public string Sha256 { get; init; } = string.Empty;

    public required BoardProfile Board { get; init; }

    /// <summary>A stand-in entry with nothing to flash.</summary>
    public bool IsPlaceholder { get; init; }
}
