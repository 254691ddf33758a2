/*
 * Flashes an application image through an AVR109 bootloader on an already opened port, then reads
 * it back to verify it. Program checks that the bootloader answers 'S', reads the three-byte
 * signature, rejects a wrong chip or an oversized image, and pads the image to whole flash pages.
 * It then makes one pass writing page by page and a second pass reading page by page, reporting
 * progress after each page. Control commands and block writes expect a single carriage-return byte
 * as acknowledgement. The result is either a failure kind with a message, or success carrying the
 * SHA-256 of the read-back bytes.
 */
using System.Text;

namespace GaldaVan.Devices.Firmware;

public sealed record Avr109ProgramResult
{
    public required bool Success { get; init; }
    public GaldaVan.Core.Devices.Firmware.FlashFailure Failure { get; init; }
    public bool ReadBackVerified { get; init; }
    public string? ReadBackSha256 { get; init; }
    public string? Message { get; init; }

    /// <summary>
    /// Failure is left at its default value on success.
    /// </summary>
    public static Avr109ProgramResult Ok(bool readBack, string sha) =>
        new() { Success = true, ReadBackVerified = readBack, ReadBackSha256 = sha };
    public static Avr109ProgramResult Fail(Core.Devices.Firmware.FlashFailure failure, string? message = null) =>
        new() { Success = false, Failure = failure, Message = message };
}

/// <summary>
/// AVR109 framing on an opened <see cref="IAvrBootloaderPort"/>.
/// </summary>
public sealed class Avr109Programmer
{
    private const byte Cr = 0x0D;
    private const byte MemFlash = (byte)'F';

    private readonly IAvrBootloaderPort _port;
    private readonly int _commandTimeoutMs;
    private readonly int _writeTimeoutMs;

    public Avr109Programmer(IAvrBootloaderPort port, int commandTimeoutMs = 1500, int writeTimeoutMs = 3000)
    {
        _port = port;
        _commandTimeoutMs = commandTimeoutMs;
        _writeTimeoutMs = writeTimeoutMs;
    }

    public string? ReadSoftwareIdentifier()
    {
        // Sends 'S' at most three times. A null from ReadExact counts as no reply and triggers a
        // retry. The first full seven-byte reply is decoded as ASCII.
        for (var i = 0; i < 3; i++)
        {
            _port.Write([(byte)'S']);
            var id = _port.ReadExact(7, _commandTimeoutMs);
            if (id is not null) return Encoding.ASCII.GetString(id);
        }
        return null;
    }

    public int? ReadSignature()
    {
        for (var i = 0; i < 3; i++)
        {
            _port.Write([(byte)'s']);
            var sig = _port.ReadExact(3, _commandTimeoutMs);
            // The bytes are combined with the last received byte as most significant. For example,
            // 0x01, 0x02, 0x03 give 0x030201.
            if (sig is not null) return (sig[2] << 16) | (sig[1] << 8) | sig[0];
        }
        return null;
    }

    public Avr109ProgramResult Program(
        GaldaVan.Core.Devices.Firmware.BoardProfile board,
        IReadOnlyList<byte> appBytes,
        IProgress<GaldaVan.Core.Devices.Firmware.FlashProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (ReadSoftwareIdentifier() is null)
            return Avr109ProgramResult.Fail(Core.Devices.Firmware.FlashFailure.NoBootloader,
                "Bootloader did not respond to 'S'.");

        var sig = ReadSignature();
        if (sig is null)
            return Avr109ProgramResult.Fail(Core.Devices.Firmware.FlashFailure.NoBootloader,
                "Bootloader did not return a signature.");

        if (sig.Value != board.ExpectedSignature)
            return Avr109ProgramResult.Fail(Core.Devices.Firmware.FlashFailure.WrongMcu,
                $"Signature 0x{sig.Value:X6} != expected 0x{board.ExpectedSignature:X6}.");

        // The unpadded length is compared here, before padding to whole pages.
        if (appBytes.Count > board.ApplicationBytes)
            return Avr109ProgramResult.Fail(Core.Devices.Firmware.FlashFailure.ImageTooLarge);

        var page = board.FlashPageBytes;
        var padded = PadToPage(appBytes, page);

        if (!EnterProgramming())
            return Avr109ProgramResult.Fail(Core.Devices.Firmware.FlashFailure.WriteFailed,
                "Enter-programming ('P') was not acknowledged.");

        // Each iteration writes exactly one page. Any failure returns at once without sending 'L'
        // or 'E'.
        for (var offset = 0; offset < padded.Length; offset += page)
        {
            if (cancellationToken.IsCancellationRequested)
                return Avr109ProgramResult.Fail(Core.Devices.Firmware.FlashFailure.Cancelled);

            // Addresses are sent in 16-bit words, so byte offset 256 becomes word address 128.
            var wordAddress = offset / 2;
            if (!SetAddress(wordAddress))
                return Avr109ProgramResult.Fail(Core.Devices.Firmware.FlashFailure.WriteFailed,
                    $"Set-address failed at 0x{offset:X4}.");

            if (!WriteBlock(padded, offset, page))
                return Avr109ProgramResult.Fail(Core.Devices.Firmware.FlashFailure.WriteFailed,
                    $"Block write failed at 0x{offset:X4}.");

            // The fraction counts the page just written. With a 512-byte padded image and 128-byte
            // pages, the first report is 0.25 and the last is 1.0.
            progress?.Report(new Core.Devices.Firmware.FlashProgress
            {
                Phase = Core.Devices.Firmware.FlashPhase.Writing,
                Fraction = (double)(offset + page) / padded.Length,
            });
        }

        // Read back the written image and compare.
        var readBack = new byte[padded.Length];
        // The verify pass repeats the same address sequence, and its errors are reported as
        // VerifyFailed rather than WriteFailed.
        for (var offset = 0; offset < padded.Length; offset += page)
        {
            if (cancellationToken.IsCancellationRequested)
                return Avr109ProgramResult.Fail(Core.Devices.Firmware.FlashFailure.Cancelled);

            var wordAddress = offset / 2;
            if (!SetAddress(wordAddress))
                return Avr109ProgramResult.Fail(Core.Devices.Firmware.FlashFailure.VerifyFailed,
                    $"Set-address (verify) failed at 0x{offset:X4}.");

            var block = ReadBlock(page);
            if (block is null)
                return Avr109ProgramResult.Fail(Core.Devices.Firmware.FlashFailure.VerifyFailed,
                    $"Block read failed at 0x{offset:X4}.");

            Array.Copy(block, 0, readBack, offset, page);

            progress?.Report(new Core.Devices.Firmware.FlashProgress
            {
                Phase = Core.Devices.Firmware.FlashPhase.Verifying,
                Fraction = (double)(offset + page) / padded.Length,
            });
        }

        // The acknowledgements for leaving programming mode and exiting the bootloader are
        // ignored. These steps run only after every page has been read.
        LeaveProgramming();
        ExitBootloader();

        // The hash covers only the original image length, so the 0xFF padding is excluded.
        var trimmedBack = new byte[appBytes.Count];
        Array.Copy(readBack, trimmedBack, appBytes.Count);
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(trimmedBack)).ToLowerInvariant();

        // The comparison includes the padding, so a mismatch in a pad byte also fails
        // verification.
        if (!BytesEqual(padded, readBack))
            return Avr109ProgramResult.Fail(Core.Devices.Firmware.FlashFailure.VerifyFailed,
                "Read-back did not match the written image.");

        return Avr109ProgramResult.Ok(readBack: true, sha);
    }

    private bool EnterProgramming() => Command((byte)'P');
    private bool LeaveProgramming() => Command((byte)'L');
    private bool ExitBootloader() => Command((byte)'E');

    /// <summary>
    /// Sends the high byte, then the low byte, so only the low 16 bits of the word address are
    /// transmitted.
    /// </summary>
    private bool SetAddress(int wordAddress) =>
        Command([(byte)'A', (byte)((wordAddress >> 8) & 0xFF), (byte)(wordAddress & 0xFF)]);

    /// <summary>
    /// The frame is 'B', the size high byte, the size low byte, the memory type 'F', then the page
    /// data. The acknowledgement is awaited with the longer write timeout.
    /// </summary>
    private bool WriteBlock(byte[] source, int offset, int size)
    {
        var frame = new byte[4 + size];
        frame[0] = (byte)'B';
        frame[1] = (byte)((size >> 8) & 0xFF);
        frame[2] = (byte)(size & 0xFF);
        frame[3] = MemFlash;
        Array.Copy(source, offset, frame, 4, size);
        _port.Write(frame);
        var ack = _port.ReadExact(1, _writeTimeoutMs);
        return ack is not null && ack[0] == Cr;
    }

    private byte[]? ReadBlock(int size)
    {
        // A 'g' request has no carriage-return acknowledgement. The reply is the raw page bytes,
        // or null if they do not arrive in time.
        _port.Write([(byte)'g', (byte)((size >> 8) & 0xFF), (byte)(size & 0xFF), MemFlash]);
        return _port.ReadExact(size, _writeTimeoutMs);
    }

    private bool Command(byte command) => Command([command]);

    private bool Command(byte[] command)
    {
        _port.Write(command);
        var ack = _port.ReadExact(1, _commandTimeoutMs);
        return ack is not null && ack[0] == Cr;
    }

    private static byte[] PadToPage(IReadOnlyList<byte> data, int page)
    {
        // Rounds up to a whole number of pages. For example, 300 bytes with 128-byte pages gives
        // 384. Empty data gives 0, so neither loop in Program runs.
        var paddedSize = ((data.Count + page - 1) / page) * page;
        var padded = new byte[paddedSize];
        // 0xFF is the value of erased flash, so the padding reads the same as unprogrammed memory.
        Array.Fill(padded, (byte)0xFF);
        for (var i = 0; i < data.Count; i++) padded[i] = data[i];
        return padded;
    }

    private static bool BytesEqual(byte[] a, byte[] b)
    {
        // Arrays of different length are never equal.
        if (a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }
}
