using Microsoft.Extensions.Logging;
using GaldaVan.Core.Devices;
using GaldaVan.Core.Effects;

namespace GaldaVan.Devices.Serial;

/// <summary>
/// The shakebelt over a USB-serial line session. Connect opens the port, waits the
/// reboot delay, then identifies the belt with the same IDENTIFY / DEVICE exchange
/// <see cref="SerialDeviceProber"/> uses. Each command is one encoded line, answered
/// by the device within the device timeout; an <c>ERR</c> answer raises
/// <see cref="FaultReported"/>. Port I/O is serialized, so the runtime loop and the
/// watchdog never interleave lines.
/// </summary>
public sealed class SerialShakebeltDevice : IShakebeltDevice
{
    // The prober's handshake timings: IDENTIFY at once, again every 300 ms, for up to 2.5 s.
    private const int IdentifyBudgetMs = 2500;
    private const int IdentifyIntervalMs = 300;
    private const int PollDelayMs = 10;

    private readonly ILogger<SerialShakebeltDevice> _logger;
    private readonly ISerialPort _port;
    private readonly int _rebootDelayMs;
    private readonly int _deviceTimeoutMs;
    private readonly SerialProtocolParser _parser = new();
    private readonly SemaphoreSlim _io = new(1, 1);

    private bool _connected;
    private string? _firmwareVersion;
    private string? _deviceType;
    private string? _lastCommand;
    private DateTimeOffset? _lastCommandAt;
    private string? _lastError;

    public SerialShakebeltDevice(ILogger<SerialShakebeltDevice> logger, ISerialPort port, int rebootDelayMs, int deviceTimeoutMs)
    {
        _logger = logger;
        _port = port;
        _rebootDelayMs = Math.Max(0, rebootDelayMs);
        _deviceTimeoutMs = Math.Max(1, deviceTimeoutMs);
    }

    public string Mode => "Serial";

    public event EventHandler<string>? FaultReported;

    /// <summary>
    /// Fails (and stays disconnected, with the failure as <see cref="DeviceState.LastError"/>)
    /// when the port cannot be opened or nothing answers IDENTIFY as a GaldaVan device.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        await _io.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _connected = false;
            try
            {
                _port.Open();
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                _logger.LogWarning(ex, "Could not open shakebelt port {Port}", _port.PortName);
                throw;
            }

            // Boards that reset when the port opens need this long before they answer.
            await Task.Delay(_rebootDelayMs, cancellationToken).ConfigureAwait(false);

            var identity = await Task.Run(() => IdentifyAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
            if (identity is null || !GaldaVanPeripheral.IsGaldaVanIdentity(identity.Vendor, identity.DeviceType))
            {
                var error = identity is null
                    ? $"No GaldaVan device answered on {_port.PortName}."
                    : $"{_port.PortName} is not a GaldaVan device ({identity.Raw}).";
                _lastError = error;
                ClosePort();
                throw new InvalidOperationException(error);
            }

            _firmwareVersion = identity.FirmwareVersion;
            _deviceType = identity.DeviceType;
            _lastError = null;
            _connected = true;
            _logger.LogInformation("Shakebelt connected on {Port} — {Raw}", _port.PortName, identity.Raw);
        }
        catch (OperationCanceledException)
        {
            ClosePort();
            throw;
        }
        finally
        {
            _io.Release();
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        await _io.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _connected = false;
            ClosePort();
        }
        finally
        {
            _io.Release();
        }
    }

    /// <summary>
    /// Writes the encoded line and waits up to the device timeout for its PONG / OK / ERR.
    /// No answer in time is recorded as the last error; a write failure throws.
    /// </summary>
    public async Task SendAsync(ShakebeltCommand command, CancellationToken cancellationToken)
    {
        var line = SerialProtocolEncoder.Encode(command);
        await _io.WaitAsync(cancellationToken).ConfigureAwait(false);
        DeviceResponse? reply;
        try
        {
            if (!_port.IsOpen)
            {
                throw new InvalidOperationException("Shakebelt is not connected.");
            }

            reply = await Task.Run(() => ExchangeAsync(line, cancellationToken), cancellationToken).ConfigureAwait(false);
            if (reply is null)
            {
                _lastError = $"No reply to {line} within {_deviceTimeoutMs} ms.";
                _logger.LogWarning("Shakebelt: no reply to {Line} within {Timeout} ms", line, _deviceTimeoutMs);
            }
            else if (reply.Kind == DeviceResponseKind.Error)
            {
                _lastError = string.IsNullOrWhiteSpace(reply.Message) ? reply.Raw : reply.Message;
                _logger.LogWarning("Shakebelt reported a fault: {Raw}", reply.Raw);
            }
        }
        finally
        {
            _io.Release();
        }

        if (reply?.Kind == DeviceResponseKind.Error)
        {
            FaultReported?.Invoke(this, _lastError!);
        }
    }

    public Task<DeviceState> GetStateAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new DeviceState
        {
            IsConnected = _connected && _port.IsOpen,
            DeviceMode = Mode,
            PortName = _port.PortName,
            FirmwareVersion = _firmwareVersion,
            DeviceType = _deviceType,
            LastCommand = _lastCommand,
            LastCommandAt = _lastCommandAt,
            LastError = _lastError
        });

    /// <summary>
    /// Returns the first DEVICE line, or null when the budget runs out or a write fails.
    /// </summary>
    private async Task<DeviceResponse?> IdentifyAsync(CancellationToken cancellationToken)
    {
        var start = Environment.TickCount64;
        long nextIdentifyAt = 0;
        while (Environment.TickCount64 - start < IdentifyBudgetMs)
        {
            var now = Environment.TickCount64;
            if (now >= nextIdentifyAt)
            {
                try
                {
                    _port.WriteLine("IDENTIFY");
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "IDENTIFY write failed on {Port}", _port.PortName);
                    return null;
                }

                nextIdentifyAt = now + IdentifyIntervalMs;
            }

            var response = await ReadResponseAsync(cancellationToken).ConfigureAwait(false);
            if (response?.Kind == DeviceResponseKind.DeviceIdentity)
            {
                return response;
            }
        }

        return null;
    }

    /// <summary>
    /// Writes one command line and returns its PONG / OK / ERR, skipping any other lines
    /// (late DEVICE answers, STATUS), or null once the device timeout has passed.
    /// </summary>
    private async Task<DeviceResponse?> ExchangeAsync(string line, CancellationToken cancellationToken)
    {
        _port.WriteLine(line);
        _lastCommand = line;
        _lastCommandAt = DateTimeOffset.Now;

        var deadline = Environment.TickCount64 + _deviceTimeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            var response = await ReadResponseAsync(cancellationToken).ConfigureAwait(false);
            if (response?.Kind is DeviceResponseKind.Ok or DeviceResponseKind.Pong or DeviceResponseKind.Error)
            {
                return response;
            }
        }

        return null;
    }

    /// <summary>One parsed line, or null after a short pause when nothing arrived.</summary>
    private async Task<DeviceResponse?> ReadResponseAsync(CancellationToken cancellationToken)
    {
        var line = _port.TryReadLine();
        if (string.IsNullOrWhiteSpace(line))
        {
            await Task.Delay(PollDelayMs, cancellationToken).ConfigureAwait(false);
            return null;
        }

        return _parser.Parse(line);
    }

    private void ClosePort()
    {
        try
        {
            _port.Close();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Closing {Port} failed", _port.PortName);
        }
    }
}
