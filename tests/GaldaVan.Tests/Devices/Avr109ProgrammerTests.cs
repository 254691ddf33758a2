/*
 * Tests Avr109Programmer against InMemoryAvr109Bootloader, a byte-level double that keeps a 32 KiB
 * flash array, logs each command letter and queues its replies for ReadExact. Each fault setting
 * (Silent, BlockAck, CorruptReadBack, Signature) spoils one protocol step. A test can then check
 * which FlashFailure the programmer reports and which commands it sent before stopping.
 */
using System.Security.Cryptography;
using GaldaVan.Core.Devices.Firmware;
using GaldaVan.Devices.Firmware;

namespace GaldaVan.Tests.Devices;

/// <summary>
/// Answers as an AVR109 (Caterina) bootloader: 'S' id, 's' signature low byte first, 'P'/'L'/'E'
/// and 'A' acknowledged with CR, 'B' writes and 'g' reads flash at the word address, which
/// advances. A read with too few bytes waiting returns null at once.
/// </summary>
internal sealed class InMemoryAvr109Bootloader : IAvrBootloaderPort
{
    /// <summary>
    /// Replies that wait to be read: Write appends to the queue and ReadExact drains it in order.
    /// </summary>
    private readonly Queue<byte> _output = new();
    /// <summary>
    /// Position in 16-bit words, so the byte offset is twice this value. 'A' sets it, and 'B' and
    /// 'g' advance it.
    /// </summary>
    private int _wordAddress;

    /// <summary>
    /// Erased flash reads 0xFF, which is how the padding test tells untouched bytes apart.
    /// </summary>
    public byte[] Flash { get; } = Enumerable.Repeat((byte)0xFF, 32 * 1024).ToArray();
    /// <summary>
    /// The default equals Atmega32U4.ExpectedSignature, so a mismatch appears only when a test sets
    /// another value.
    /// </summary>
    public int Signature { get; set; } = 0x1E9587;
    public bool Silent { get; set; }
    public byte BlockAck { get; set; } = 0x0D;
    public bool CorruptReadBack { get; set; }
    public List<char> Commands { get; } = new();
    public bool Opened { get; private set; }
    public bool Disposed { get; private set; }

    public void Open() => Opened = true;

    public void Write(byte[] data)
    {
        // Only the first byte selects the command. It is recorded before the Silent check, so a
        // silent bootloader still logs what it was sent.
        var cmd = (char)data[0];
        Commands.Add(cmd);
        if (Silent)
            return;
        switch (cmd)
        {
            case 'S':
                Emit("CATERIN"u8.ToArray());
                break;
            case 's':
                // Low byte first: 0x1E9587 goes out as 0x87, 0x95, 0x1E.
                Emit([(byte)Signature, (byte)(Signature >> 8), (byte)(Signature >> 16)]);
                break;
            case 'A':
                // The word address is big-endian in bytes 1 and 2.
                _wordAddress = (data[1] << 8) | data[2];
                Emit([0x0D]);
                break;
            case 'B':
                // The size is big-endian in bytes 1 and 2, and the data starts at index 4, after
                // the byte at index 3. A 128-byte block advances the address by 64 words.
                var size = (data[1] << 8) | data[2];
                Array.Copy(data, 4, Flash, _wordAddress * 2, size);
                _wordAddress += size / 2;
                Emit([BlockAck]);
                break;
            case 'g':
                var count = (data[1] << 8) | data[2];
                var block = Flash.AsSpan(_wordAddress * 2, count).ToArray();
                // Flips the low bit of the first returned byte and leaves flash intact, so only
                // the verification sees a difference.
                if (CorruptReadBack)
                    block[0] ^= 0x01;
                _wordAddress += count / 2;
                Emit(block);
                break;
            default:
                Emit([0x0D]);
                break;
        }
    }

    public byte[]? ReadExact(int count, int timeoutMs)
    {
        // A short queue returns null at once and consumes nothing.
        if (_output.Count < count)
            return null;
        var result = new byte[count];
        for (var i = 0; i < count; i++)
            result[i] = _output.Dequeue();
        return result;
    }

    public void Dispose() => Disposed = true;

    private void Emit(byte[] bytes)
    {
        foreach (var b in bytes)
            _output.Enqueue(b);
    }
}

public class Avr109ProgrammerTests
{
    /// <summary>
    /// The 128-byte page sets the block size that the tests count, and 57600 is the baud the
    /// flasher tests expect the bootloader to be opened at.
    /// </summary>
    internal static readonly BoardProfile Atmega32U4 = new()
    {
        ExpectedSignature = 0x1E9587, ApplicationBytes = 28672, FlashPageBytes = 128, BootloaderBaud = 57600, TouchResetBaud = 1200,
    };

    /// <summary>
    /// A deterministic pattern, so any misplaced, missing or shifted block fails the byte
    /// comparison.
    /// </summary>
    private static byte[] Image(int size) => Enumerable.Range(0, size).Select(i => (byte)(i * 7 + 3)).ToArray();

    private static Avr109ProgramResult Program(InMemoryAvr109Bootloader boot, byte[] image, BoardProfile? board = null, IProgress<FlashProgress>? progress = null) =>
        new Avr109Programmer(boot, 10, 10).Program(board ?? Atmega32U4, image, progress, CancellationToken.None);

    [Fact]
    public void Program_WritesPaddedPagesThenVerifiesTheReadBack()
    {
        var boot = new InMemoryAvr109Bootloader();
        var image = Image(300);
        var phases = new List<FlashProgress>();

        // 300 bytes span three 128-byte pages (384 bytes), so three 'B' blocks are expected, and
        // bytes 300 to 383 must stay 0xFF.
        var result = Program(boot, image, progress: new InlineProgress(phases.Add));

        Assert.True(result.Success, result.Message);
        Assert.True(result.ReadBackVerified);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(image)).ToLowerInvariant(), result.ReadBackSha256);
        Assert.Equal(image, boot.Flash[..300]);
        Assert.All(boot.Flash[300..384], b => Assert.Equal(0xFF, b));
        Assert.Equal(3, boot.Commands.Count(c => c == 'B'));
        // The session must end by leaving programming mode and then exiting the bootloader.
        Assert.Equal(['L', 'E'], boot.Commands[^2..]);
        Assert.Equal(1.0, phases.Last(p => p.Phase == FlashPhase.Writing).Fraction);
        Assert.Equal(1.0, phases.Last(p => p.Phase == FlashPhase.Verifying).Fraction);
    }

    [Fact]
    public void Program_WrongSignatureOrOversizeImageIsRefusedBeforeProgramming()
    {
        var wrongChip = new InMemoryAvr109Bootloader { Signature = 0x1E950F };
        var tooBig = new InMemoryAvr109Bootloader();

        var wrong = Program(wrongChip, Image(128));
        // 257 bytes against a 256-byte limit: a single byte over must already be refused.
        var oversize = Program(tooBig, Image(257), Atmega32U4 with { ApplicationBytes = 256 });

        Assert.Equal(FlashFailure.WrongMcu, wrong.Failure);
        Assert.Contains("0x1E950F", wrong.Message);
        Assert.Equal(FlashFailure.ImageTooLarge, oversize.Failure);
        // No 'P' means that neither refusal entered programming mode.
        Assert.DoesNotContain('P', wrongChip.Commands);
        Assert.DoesNotContain('P', tooBig.Commands);
    }

    [Fact]
    public void Program_SilentBootloaderIsNoBootloaderAfterThreeTries()
    {
        var boot = new InMemoryAvr109Bootloader { Silent = true };

        var result = Program(boot, Image(128));

        Assert.Equal(FlashFailure.NoBootloader, result.Failure);
        // Three 'S' commands: the identity request is retried that many times before NoBootloader
        // is reported.
        Assert.Equal(3, boot.Commands.Count(c => c == 'S'));
    }

    [Fact]
    public void Program_BadBlockAckIsWriteFailed()
    {
        var boot = new InMemoryAvr109Bootloader { BlockAck = (byte)'?' };

        var result = Program(boot, Image(256));

        Assert.Equal(FlashFailure.WriteFailed, result.Failure);
        // Only one block is sent, so the first bad acknowledgement stops the write.
        Assert.Equal(1, boot.Commands.Count(c => c == 'B'));
    }

    [Fact]
    public void Program_ReadBackMismatchIsVerifyFailed()
    {
        var result = Program(new InMemoryAvr109Bootloader { CorruptReadBack = true }, Image(256));

        Assert.False(result.Success);
        Assert.Equal(FlashFailure.VerifyFailed, result.Failure);
    }
}
