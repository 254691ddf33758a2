/*
 * Exercises the JSON settings store over a fresh temporary root. An update must hand back a new
 * settings object, reset out-of-range values, raise the change event and persist. Missing or
 * unreadable files must give defaults, and parallel updates must lose nothing. Persistence is
 * checked through a second store on the same root, which sees only what reached the file.
 */
using GaldaVan.Infrastructure.Settings;
using Microsoft.Extensions.Logging.Abstractions;

namespace GaldaVan.Tests.Infrastructure;

public sealed class SettingsStoreTests : IDisposable
{
    private readonly TempRoot _root = new();

    private JsonSettingsStore NewStore() => new(_root.Paths, NullLogger<JsonSettingsStore>.Instance);

    public void Dispose() => _root.Dispose();

    [Fact]
    public async Task Update_is_saved_normalised_and_raised_then_read_back_by_a_new_store()
    {
        var store = NewStore();
        await store.LoadAsync(CancellationToken.None);
        // Kept to show that the update worked on a copy: this old instance must still hold the
        // default language afterwards.
        var before = store.Current;
        GaldaVan.Core.Settings.AppSettings? raised = null;
        store.SettingsChanged += (_, s) => raised = s;

        await store.UpdateAsync(s =>
        {
            s.Language = "es-ES";
            s.Telemetry.Network.UdpPort = 70000; // out of range: Normalize resets it
            s.Device.Serial.PortName = "COM9";
            return s;
        });

        Assert.NotSame(before, store.Current);
        Assert.Equal("system", before.Language);
        Assert.Same(store.Current, raised);
        // The port set to 70000 comes back as 20777, while the language and port name pass through
        // unchanged.
        Assert.Equal(20777, store.Current.Telemetry.Network.UdpPort);

        var reloaded = await NewStore().LoadAsync(CancellationToken.None);
        Assert.Equal("es-ES", reloaded.Language);
        Assert.Equal("COM9", reloaded.Device.Serial.PortName);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"language\": ")]
    [InlineData("[1, 2]")]
    public async Task Missing_or_corrupt_file_gives_defaults(string? content)
    {
        // null leaves no file at all; the other cases are a truncated object and valid JSON of the
        // wrong shape, and all three must fall back to the defaults.
        if (content is not null)
            await File.WriteAllTextAsync(_root.Paths.SettingsFile, content);

        var settings = await NewStore().LoadAsync(CancellationToken.None);

        Assert.Equal("system", settings.Language);
        Assert.Equal("balanced", settings.ActivePresetId);
    }

    [Fact]
    public async Task Concurrent_updates_are_serialised()
    {
        var store = NewStore();
        await store.UpdateAsync(s =>
        {
            s.Device.Serial.RebootDelayMs = 0;
            return s;
        });

        // Forty updates start on pool threads at once, each reading the count and writing it plus
        // one, so any two that overlapped would lose an increment and leave the total under 40.
        await Task.WhenAll(Enumerable.Range(0, 40).Select(_ => Task.Run(() => store.UpdateAsync(s =>
        {
            s.Device.Serial.RebootDelayMs += 1;
            return s;
        }))));

        Assert.Equal(40, store.Current.Device.Serial.RebootDelayMs);
        Assert.Equal(40, (await NewStore().LoadAsync(CancellationToken.None)).Device.Serial.RebootDelayMs);
    }
}
