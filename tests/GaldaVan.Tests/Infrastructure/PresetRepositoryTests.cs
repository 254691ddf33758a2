/*
 * Tests the JSON preset repository. It reads built-in presets from the app's shipped resource
 * files, keeps custom presets in a temp presets folder, and stores the active id in a settings
 * store. Each test gets a fresh TempRoot, a settings store over it and a repository. NewRepository
 * builds a second repository over the same folder, so saved presets are shown to be read back from
 * disk. Values are sanitized on save and on load, built-ins cannot be changed, the number of
 * custom presets is capped, and the active preset falls back to balanced when its id is gone.
 */
using System.Text.Json;
using GaldaVan.Core.Presets;
using GaldaVan.Infrastructure.Presets;
using GaldaVan.Infrastructure.Settings;
using Microsoft.Extensions.Logging.Abstractions;

namespace GaldaVan.Tests.Infrastructure;

public sealed class PresetRepositoryTests : IDisposable
{
    /// <summary>Reads the shipped built-in presets from the App's resource folder.</summary>
    private sealed class ShippedPresets : IPresetSource
    {
        public Stream Open(string presetId) =>
            File.OpenRead(Path.Combine(TestData.AppResources, "Presets", presetId + ".preset.json"));
    }

    /// <summary>
    /// The order matters, because the first test expects the built-ins in exactly this order.
    /// </summary>
    private static readonly string[] BuiltInIds = ["comfort", "balanced", "aggressive"];

    private readonly TempRoot _root = new();
    private readonly JsonSettingsStore _settings;
    private readonly JsonPresetRepository _repository;

    public PresetRepositoryTests()
    {
        _settings = new JsonSettingsStore(_root.Paths, NullLogger<JsonSettingsStore>.Instance);
        _repository = NewRepository(_settings);
    }

    private JsonPresetRepository NewRepository(JsonSettingsStore settings) =>
        new(new ShippedPresets(), settings, _root.Paths, NullLogger<JsonPresetRepository>.Instance);

    /// <summary>
    /// master defaults to an in-range 0.5, so only the tests that pass another value exercise
    /// clamping.
    /// </summary>
    private static PresetDefinition Custom(string id, string name, double master = 0.5) => new()
    {
        PresetId = id,
        DisplayName = new() { ["en-US"] = name },
        MasterIntensity = master,
        CreatedUtc = DateTimeOffset.UtcNow,
    };

    public void Dispose() => _root.Dispose();

    [Fact]
    public async Task Shipped_built_ins_load_with_their_ids()
    {
        var builtIns = await _repository.GetBuiltInPresetsAsync();

        Assert.Equal(BuiltInIds, builtIns.Select(p => p.PresetId));
        Assert.All(builtIns, p => Assert.True(p.IsBuiltIn));
        // Each built-in must have a Spanish display name that is more than its id.
        Assert.All(builtIns, p => Assert.NotEqual(p.PresetId, p.GetDisplayName("es-ES")));
        // The shipped values are already in range, so sanitizing changes nothing.
        Assert.All(BuiltInIds, id =>
        {
            var raw = JsonSerializer.Deserialize<PresetDefinition>(new ShippedPresets().Open(id))!;
            // Serializing before and after Sanitize compares every field in one assert.
            Assert.Equal(JsonSerializer.Serialize(raw), JsonSerializer.Serialize(PresetSanitizer.Sanitize(raw)));
        });
    }

    [Fact]
    public async Task Custom_preset_save_rename_delete_round_trip()
    {
        await _repository.SaveCustomPresetAsync(Custom("custom-1", "Mine", master: 3.0));
        var saved = await NewRepository(_settings).GetPresetAsync("custom-1");
        Assert.NotNull(saved);
        Assert.False(saved.IsBuiltIn);
        // A master of 3.0 is stored as 1.0, and the load test turns -2 into 0.0, so intensity is
        // clamped to 0..1.
        Assert.Equal(1.0, saved.MasterIntensity); // sanitized on save

        await _repository.SaveCustomPresetAsync(saved with { DisplayName = new() { ["en-US"] = "Renamed" } });
        var all = await _repository.GetAllPresetsAsync();
        // The rename keeps the same id, which gives three built-ins plus one custom, and the
        // custom preset is listed after the built-ins.
        Assert.Equal(4, all.Count);
        Assert.Equal("Renamed", all[3].GetDisplayName("en-US"));

        await _repository.DeleteCustomPresetAsync("custom-1");
        Assert.Null(await _repository.GetPresetAsync("custom-1"));
        Assert.Empty(await _repository.GetCustomPresetsAsync());
    }

    [Fact]
    public async Task Corrupt_custom_file_is_skipped_and_out_of_range_values_are_clamped_on_load()
    {
        await File.WriteAllTextAsync(Path.Combine(_root.Paths.PresetsDirectory, "broken.preset.json"), "{ nope");
        // masterIntensity -2 is clamped to 0 and telemetryTimeoutMs 9 is raised to 50. The broken
        // file is skipped without failing the listing.
        await File.WriteAllTextAsync(Path.Combine(_root.Paths.PresetsDirectory, "hand.preset.json"),
            "{ \"presetId\": \"hand\", \"masterIntensity\": -2, \"safety\": { \"telemetryTimeoutMs\": 9 } }");

        var custom = Assert.Single(await _repository.GetCustomPresetsAsync());

        Assert.Equal("hand", custom.PresetId);
        Assert.Equal(0.0, custom.MasterIntensity);
        Assert.Equal(50, custom.Safety.TelemetryTimeoutMs);
    }

    [Fact]
    public async Task New_preset_past_the_limit_throws_but_replacing_one_does_not()
    {
        // Fills the store up to the limit, which the exception then reports as 10.
        for (var i = 0; i < _repository.MaxCustomPresets; i++)
            await _repository.SaveCustomPresetAsync(Custom($"custom-{i}", $"P{i}"));

        var ex = await Assert.ThrowsAsync<PresetLimitReachedException>(
            () => _repository.SaveCustomPresetAsync(Custom("custom-x", "One too many")));
        Assert.Equal(10, ex.Limit);

        // Saving an existing id replaces that preset, so it is allowed at the limit and the count
        // stays 10.
        await _repository.SaveCustomPresetAsync(Custom("custom-0", "Replaced"));
        Assert.Equal(10, (await _repository.GetCustomPresetsAsync()).Count);
    }

    [Fact]
    public async Task Built_in_presets_cannot_be_overwritten_or_deleted()
    {
        var balanced = (await _repository.GetPresetAsync("balanced"))!;

        // Saving over a built-in id throws, and so does deleting "Comfort", so delete matches
        // built-in ids without regard to case.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => _repository.SaveCustomPresetAsync(balanced with { MasterIntensity = 0.1 }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _repository.DeleteCustomPresetAsync("Comfort"));
        // The built-in still has its shipped master intensity after both refused changes.
        Assert.Equal(0.75, (await _repository.GetPresetAsync("balanced"))!.MasterIntensity);
    }

    [Fact]
    public async Task Active_id_is_persisted_in_settings_and_falls_back_to_balanced()
    {
        await _repository.SaveCustomPresetAsync(Custom("custom", "Custom"));
        await _repository.SetActivePresetAsync("custom");

        // A fresh store loading from disk sees the active id, so SetActivePresetAsync persisted
        // it.
        var store = new JsonSettingsStore(_root.Paths, NullLogger<JsonSettingsStore>.Instance);
        await store.LoadAsync(CancellationToken.None);
        Assert.Equal("custom", store.Current.ActivePresetId);
        Assert.Equal("custom", (await NewRepository(store).GetActivePresetAsync()).PresetId);

        await _repository.DeleteCustomPresetAsync("custom");
        // Once the active custom preset is deleted, GetActivePresetAsync falls back to balanced.
        Assert.Equal("balanced", (await _repository.GetActivePresetAsync()).PresetId);
    }
}
