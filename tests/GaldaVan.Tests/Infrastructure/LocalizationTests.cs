/*
 * Tests the JSON localization service against an in-memory source that holds en-US and es-ES texts
 * and returns null for any other culture. The tests cover culture switching and its event, falling
 * back to the key for a missing text, and mapping unshipped or "system" cultures to a shipped one.
 */
using System.Globalization;
using System.Text;
using GaldaVan.Infrastructure.Localization;
using Microsoft.Extensions.Logging.Abstractions;

namespace GaldaVan.Tests.Infrastructure;

public sealed class LocalizationTests
{
    private sealed class MemorySource : ILocalizationSource
    {
        public Stream? Open(string culture) => culture switch
        {
            "en-US" => Json("{ \"greeting\": \"Hello\", \"only.en\": \"English\" }"),
            "es-ES" => Json("{ \"greeting\": \"Hola\" }"),
            _ => null,
        };

        private static MemoryStream Json(string text) => new(Encoding.UTF8.GetBytes(text));
    }

    private static JsonLocalizationService NewService() =>
        new(new MemorySource(), NullLogger<JsonLocalizationService>.Instance);

    [Fact]
    public async Task Switching_culture_changes_texts_and_raises_CultureChanged_each_load()
    {
        var service = NewService();
        var raised = 0;
        service.CultureChanged += (_, _) => raised++;

        await service.LoadAsync("en-US");
        Assert.Equal("Hello", service["greeting"]);

        await service.LoadAsync("es-ES");
        Assert.Equal("es-ES", service.CurrentCulture);
        Assert.Equal("Hola", service.Get("greeting"));
        // CultureChanged fires on every LoadAsync, including the first one.
        Assert.Equal(2, raised);
    }

    [Fact]
    public async Task Missing_key_returns_the_key()
    {
        var service = NewService();
        Assert.Equal("greeting", service["greeting"]); // nothing loaded yet

        await service.LoadAsync("es-ES");
        // Texts are not borrowed from English: a key that only en-US has still returns the key
        // itself under es-ES.
        Assert.Equal("only.en", service["only.en"]);
    }

    /// <summary>
    /// osCulture sets the UI culture that "system" resolves from. A Spanish OS gives es-ES, an
    /// unshipped German OS falls back to en-US, and an explicit unshipped fr-FR also gives en-US.
    /// </summary>
    [Theory]
    [InlineData("fr-FR", "en-US")]
    [InlineData("system", "es-ES", "es-ES")]
    [InlineData("system", "en-US", "de-DE")]
    public async Task Unshipped_or_system_culture_resolves_to_a_shipped_one(string requested, string expected, string osCulture = "en-US")
    {
        // The UI culture is restored in finally, so other tests do not see the changed value.
        var previous = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo(osCulture);
        try
        {
            var service = NewService();
            await service.LoadAsync(requested);
            Assert.Equal(expected, service.CurrentCulture);
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }
    }
}
