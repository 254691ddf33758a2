/*
 * Shared doubles for port listing, settings storage and progress reporting, used by the device and
 * firmware tests. All of them keep their state in memory, and tests may change that state between
 * calls.
 */
using GaldaVan.Core.Devices;
using GaldaVan.Core.Devices.Firmware;
using GaldaVan.Core.Settings;

namespace GaldaVan.Tests.Devices;

/// <summary>Lists a fixed set of ports, which a test may change.</summary>
internal sealed class StaticPortEnumerator : ISerialPortEnumerator
{
    public List<SerialPortInfo> Ports { get; } = new();

    /// <summary>
    /// Each name and VID pair becomes one port, so ("TEST0", null) lists a single port with no VID.
    /// </summary>
    public StaticPortEnumerator(params (string Name, string? Vid)[] ports) =>
        Ports.AddRange(ports.Select(p => new SerialPortInfo { PortName = p.Name, Vid = p.Vid }));

    /// <summary>
    /// Returns a copy, so later changes to Ports show only in later calls.
    /// </summary>
    public IReadOnlyList<SerialPortInfo> List() => Ports.ToArray();
}

/// <summary>In-memory settings with the defaults.</summary>
internal sealed class MemorySettingsStore : ISettingsStore
{
    public AppSettings Current { get; private set; } = new();

    public event EventHandler<AppSettings>? SettingsChanged;

    public Task<AppSettings> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(Current);

    public Task SaveAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        // Replaces the current settings and raises SettingsChanged before returning.
        Current = settings;
        SettingsChanged?.Invoke(this, settings);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Whatever the mutator returns is saved as Current, whether it is the same object or a new
    /// one.
    /// </summary>
    public Task UpdateAsync(Func<AppSettings, AppSettings> mutate, CancellationToken cancellationToken = default) =>
        SaveAsync(mutate(Current), cancellationToken);
}

/// <summary>Reports on the calling thread, unlike <see cref="Progress{T}"/>.</summary>
internal sealed class InlineProgress(Action<FlashProgress> report) : IProgress<FlashProgress>
{
    public void Report(FlashProgress value) => report(value);
}
