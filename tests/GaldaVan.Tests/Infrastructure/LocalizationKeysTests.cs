/*
 * Scans the repository's .cs and .axaml sources outside tests, obj and bin for localization keys,
 * and adds the per-game setup keys built at runtime. It then checks that each shipped culture file
 * has non-blank text for every key. A second test requires the two culture files to share the same
 * keys and, for each key, the same numbered format placeholders.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Tests.Infrastructure;

/// <summary>
/// Every key the code asks for must be in each shipped culture file, with the same format
/// placeholders, or a screen shows a raw key or string.Format throws.
/// </summary>
public sealed partial class LocalizationKeysTests
{
    /// <summary>
    /// The cultures checked by the first test. The second test compares these two files directly.
    /// </summary>
    private static readonly string[] Cultures = ["en-US", "es-ES"];

    /// <summary>Keyed string literals in C#, minus file names such as "settings.json".</summary>
    [GeneratedRegex("\"((?:app|main|nav|common|home|games|game|device|firmware|effects|presets|settings|diagnostics|telemetry|tray)\\.[A-Za-z0-9.\\-]+)\"")]
    private static partial Regex CodeKey();

    /// <summary>Indexer bindings such as {Binding L[home.title]} in axaml.</summary>
    [GeneratedRegex(@"\bL\[([A-Za-z0-9.\-]+)\]")]
    private static partial Regex BindingKey();

    /// <summary>Indexer binding paths in code-behind, such as new Binding("L[home.title]").</summary>
    [GeneratedRegex(@"""L\[([A-Za-z0-9.\-]+)\]""")]
    private static partial Regex CodeBindingKey();

    /// <summary>
    /// Keys that end in a file extension are dropped, because the code-key pattern also matches
    /// literals such as "settings.json".
    /// </summary>
    [GeneratedRegex(@"\.(json|log|zip|txt|dat|exe|xml|ini|vdf|jpg|png)$")]
    private static partial Regex FileName();

    /// <summary>
    /// Captures the index of each {n} placeholder, so {0:F1} and {0} both give 0.
    /// </summary>
    [GeneratedRegex(@"\{(\d+)")]
    private static partial Regex Placeholder();

    private static Dictionary<string, string> Load(string culture) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(TestData.AppResources, "Localization", culture + ".json")))!;

    private static SortedSet<string> KeysUsedByCode()
    {
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var file in Directory.EnumerateFiles(TestData.RepoRoot, "*.*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(TestData.RepoRoot, file);
            // Files under tests are skipped, so keys mentioned only by tests need not be shipped.
            if (relative.StartsWith("tests") || relative.Contains("/obj/") || relative.Contains("/bin/")
                || !(file.EndsWith(".cs") || file.EndsWith(".axaml")))
                continue;

            var text = File.ReadAllText(file);
            var isCode = file.EndsWith(".cs");
            // .cs files are searched for "L[key]" binding paths and .axaml files for L[key]
            // bindings. Only .cs files also get the plain-literal scan.
            foreach (Match m in (isCode ? CodeBindingKey() : BindingKey()).Matches(text))
                keys.Add(m.Groups[1].Value);
            if (!isCode)
                continue;
            foreach (Match m in CodeKey().Matches(text))
            {
                if (!FileName().IsMatch(m.Groups[1].Value))
                    keys.Add(m.Groups[1].Value);
            }
        }

        // GameSetupHint builds "game.setup.{gameId}" for every game but the fake one.
        foreach (var field in typeof(GameIds).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            var id = (string)field.GetValue(null)!;
            if (id != GameIds.Fake)
                keys.Add("game.setup." + id);
        }

        return keys;
    }

    [Fact]
    public void Every_key_the_code_uses_is_in_each_shipped_culture()
    {
        var used = KeysUsedByCode();
        // Guards the scan itself: without these known keys, a broken regex or folder walk would
        // make the check pass with nothing to check.
        Assert.Contains("telemetry.game.dirtRally", used);
        Assert.Contains("firmware.fail.portLost", used);

        foreach (var culture in Cultures)
        {
            var texts = Load(culture);
            // A key that is present but has blank text counts as missing.
            var missing = used.Where(k => !texts.TryGetValue(k, out var t) || string.IsNullOrWhiteSpace(t)).ToList();
            Assert.True(missing.Count == 0, $"{culture} lacks: {string.Join(", ", missing)}");
        }
    }

    [Fact]
    public void Cultures_share_keys_and_format_placeholders()
    {
        var english = Load("en-US");
        var spanish = Load("es-ES");

        // The sorted key lists must match exactly, so a key found in only one culture fails here.
        Assert.Equal(english.Keys.Order(), spanish.Keys.Order());
        foreach (var (key, text) in english)
        {
            // Placeholder indexes are compared as sorted lists, so their order may differ between
            // languages, but each index must occur equally often in both.
            var a = Placeholder().Matches(text).Select(m => m.Groups[1].Value).Order();
            var b = Placeholder().Matches(spanish[key]).Select(m => m.Groups[1].Value).Order();
            Assert.True(a.SequenceEqual(b), $"placeholders differ for {key}");
        }
    }
}
