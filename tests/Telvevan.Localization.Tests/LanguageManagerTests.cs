/*
 * Checks that LanguageManager maps a language to a culture and back, gives "fr" for French, and
 * falls back to "en" for a value outside the enum.
 */
using System.Globalization;
using Telvevan.FSConnect.Localization;
using Xunit;

namespace Telvevan.Localization.Tests
{
    public class LanguageManagerTests
    {
        [Fact]
        public void CultureAndLanguageRoundTrip_UnknownFallsBackToEnglish()
        {
            var manager = new LanguageManager();
            Assert.Equal(Language.SimplifiedChinese, manager.GetLanguage(manager.GetCulture(Language.SimplifiedChinese)));
            Assert.Equal("fr", manager.GetCulture(Language.French).Name);
            Assert.Equal("en", manager.GetCulture((Language)99).Name);
        }
    }
}
