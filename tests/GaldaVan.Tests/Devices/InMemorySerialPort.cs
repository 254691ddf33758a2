using GaldaVan.Core.Devices;

namespace GaldaVan.Tests.Devices;

/// <summary>
/// Test double for <see cref="ISerialPort"/>: records every written line and queues the lines
/// <see cref="Replies"/> scripts for it, which <see cref="TryReadLine"/> then returns in order
/// (null when none is waiting). <see cref="Belt"/> scripts the shakebelt firmware's answers.
/// </summary>
public sealed class InMemorySerialPort : ISerialPort
{
    private readonly object _sync = new();
    private readonly List<string> _written = new();
    private readonly Queue<string> _incoming = new();

    public InMemorySerialPort(string portName = "TEST0", Func<string, IEnumerable<string>>? replies = null)
    {
        PortName = portName;
        Replies = replies ?? (_ => []);
    }

    /// <summary>Lines to answer with, per written line.</summary>
    public Func<string, IEnumerable<string>> Replies { get; set; }

    /// <summary>When set, <see cref="Open"/> throws it.</summary>
    public Exception? OpenError { get; set; }

    public string PortName { get; }

    public bool IsOpen { get; private set; }

    public int OpenCount { get; private set; }

    public bool Disposed { get; private set; }

    public IReadOnlyList<string> Written
    {
        get { lock (_sync) return _written.ToArray(); }
    }

    /// <summary>Answers the host protocol as the belt firmware does.</summary>
    public static Func<string, IEnumerable<string>> Belt(string firmware = "1.2.0", string vendor = "GALDAVAN") => line => line switch
    {
        "IDENTIFY" => [$"DEVICE VENDOR={vendor} PRODUCT=shakebelt TYPE=SHAKEBELT FW={firmware} CHANNELS=1 CAP=PULSE,INTENSITY"],
        "PING" => ["PONG"],
        _ => ["OK"]
    };

    public void Open()
    {
        if (OpenError is not null)
            throw OpenError;
        IsOpen = true;
        OpenCount++;
    }

    public void Close() => IsOpen = false;

    public void WriteLine(string line)
    {
        if (!IsOpen)
            throw new InvalidOperationException("Serial port is not open");
        lock (_sync)
        {
            _written.Add(line);
            foreach (var reply in Replies(line))
                _incoming.Enqueue(reply);
        }
    }

    /// <summary>Queues a line the device sends unprompted.</summary>
    public void Push(string line)
    {
        lock (_sync) _incoming.Enqueue(line);
    }

    public string? TryReadLine()
    {
        lock (_sync) return _incoming.TryDequeue(out var line) ? line : null;
    }

    public void Dispose()
    {
        IsOpen = false;
        Disposed = true;
    }
}
