/*
 * Tests translation lookup: the requested language's text is returned when present, otherwise the
 * default language's text is returned with a warning and an info line logged, and a miss in both
 * languages becomes a DoNotTrigger failure. xUnit makes a new class instance per test, so each
 * test starts with an empty logger.
 */
using System.Linq;
using Addon.Common;
using FSharp.Data;
using FSharp.Data.Runtime.BaseTypes;
using Xunit;

namespace Tests
{
    public class TranslationTests
    {
        private readonly Host host = new Host();
        /// <summary>
        /// Each document holds one language, so finding "fr" means searching past the first
        /// document.
        /// </summary>
        private readonly IJsonDocument[] documents =
        {
            JsonDocument.Create(JsonValue.Parse("{\"en\": {\"title\": \"Hello\"}}"), ""),
            JsonDocument.Create(JsonValue.Parse("{\"fr\": {\"title\": \"Bonjour\"}}"), ""),
        };

        [Fact]
        public void GetDefaultTranslationFromJsonV2FindsTheLanguageOrFallsBackToTheDefault()
        {
            Assert.Equal("Bonjour", Choices.Ok(UtilitiesV2.GetDefaultTranslationFromJsonV2(Host.Addon, "title", "fr", "en", documents)));
            Assert.Empty(host.Logger.Lines);

            // No "de" entry exists, so the lookup falls back to "en" and logs two lines.
            Assert.Equal("Hello", Choices.Ok(UtilitiesV2.GetDefaultTranslationFromJsonV2(Host.Addon, "title", "de", "en", documents)));
            Assert.Equal(new[] { "Warn GALDAVIK.PerKey.KB.FW.V20 20 warning: de_title_missing", "Info GALDAVIK.PerKey.KB.FW.V20 20 Attempting to retrieve default language: en" }, host.Logger.Lines);
        }

        [Fact]
        public void GetDefaultTranslationV2ReadsTheAssemblysJsonResources()
        {
            Assert.Equal("Mise à jour du clavier", Choices.Ok(UtilitiesV2.GetDefaultTranslationV2(Host.Addon, "title", "fr", "en", typeof(TranslationTests).Assembly)));
            // The French resource gives no body here, so the English text comes back through the
            // fallback.
            Assert.Equal("Restart to finish", Choices.Ok(UtilitiesV2.GetDefaultTranslationV2(Host.Addon, "body", "fr", "en", typeof(TranslationTests).Assembly)));
            Assert.Equal(2, host.Logger.Lines.Count);
        }

        [Fact]
        public void AMissInBothLanguagesIsReportedAsMissing()
        {
            Utilities.ChoiceMessage.DoNotTrigger missing = Assert.IsType<Utilities.ChoiceMessage.DoNotTrigger>(Choices.Failure(UtilitiesV2.GetDefaultTranslationFromJsonV2(Host.Addon, "footer", "de", "en", documents)));
            // The failure carries the fallback key "en_footer", not "de_footer".
            Assert.Equal(("translation_missing", "en_footer"), (missing.Item.Item1, missing.Item.Item2.Value));
        }
    }
}
