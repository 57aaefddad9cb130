using System.Globalization;
using System.Threading;

namespace Telvevan.FSConnect.Localization
{
    /// <summary>
    /// Class to handle the current culture
    /// </summary>
    public sealed class LanguageManager : ILanguageManager
    {
        #region Attributes accessors
        /// <summary>
        /// Gets the current language manager Language
        /// </summary>
        public Language CurrentLanguage { get; private set; }

        /// <summary>
        /// Gets the current language manager culture
        /// </summary>
        public CultureInfo CurrentCulture { get; private set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="LanguageManager" /> class
        /// </summary>
        public LanguageManager()
        {
            // get the current culture
            this.CurrentCulture = CultureInfo.CurrentCulture;

            // get the language from the culture
            this.CurrentLanguage = GetLanguage(this.CurrentCulture);
        }
        #endregion

        #region ILanguageManager methods
        /// <summary>
        /// Returns a CultureInfo based on the Language enum
        /// </summary>
        /// <param name="lang">The <see cref="Language"/> enum corresponding to a language</param>
        /// <returns>The CultureInfo corresponding to the specified language</returns>
        public CultureInfo GetCulture(Language lang)
        {
            // Only the five supported languages map to a culture; any other value, including an
            // undefined enum value, falls back to English.
            switch (lang)
            {
                case Language.SimplifiedChinese:
                    // Legacy neutral names are used for Chinese so the result round-trips through
                    // GetLanguage to the same Language value.
                    return new CultureInfo("zh-CHS");
                case Language.TraditionalChinese:
                    return new CultureInfo("zh-CHT");
                case Language.Japanese:
                    return new CultureInfo("ja");
                case Language.Korean:
                    return new CultureInfo("ko");
                case Language.English:
                    return new CultureInfo("en");
                case Language.French:
                    return new CultureInfo("fr");
                default:
                    return new CultureInfo("en");
            }
        }

        /// <summary>
        /// Return the <see cref="Language" /> enum corresponding to a CultureInfo
        /// </summary>
        /// <param name="culture">The culture corresponding to the language</param>
        /// <returns>The Language enum</returns>
        public Language GetLanguage(CultureInfo culture)
        {
            // Only the exact culture name is matched, so a culture passed here must not be null.
            return GetLanguage(culture.Name);
        }

        /// <summary>
        /// Return the <see cref="Language" /> enum corresponding to a culture name
        /// </summary>
        /// <param name="cultureName">The culture name corresponding to the language</param>
        /// <returns>The Language enum</returns>
        public Language GetLanguage(string cultureName)
        {
            // Matching is exact and case-sensitive; a name not listed here, such as "fr-CA" or
            // "en-AU", or different casing, yields English.
            switch (cultureName)
            {
                case "zh":
                case "zh-CHS":
                case "zh-Hans":
                case "zh-CN":
                case "zh-SG":
                    return Language.SimplifiedChinese;
                case "zh-Hant":
                case "zh-HK":
                case "zh-MO":
                case "zh-TW":
                case "zh-CHT":
                    return Language.TraditionalChinese;
                case "ja":
                case "ja-JP":
                    return Language.Japanese;
                case "ko":
                case "ko-KR":
                    return Language.Korean;
                case "fr":
                case "fr-FR":
                case "fr-BE":
                case "fr-LU":
                case "fr-MC":
                    return Language.French;
                case "en":
                case "en-GB":
                case "en-US":
                // The "en" labels are redundant with default but document the intended English
                // names.
                default:
                    return Language.English;
            }
        }

        /// <summary>
        /// Applies the language using the corresponding culture
        /// </summary>
        /// <param name="lang">The <see cref="Language"/> enum corresponding to a language</param>
        /// <returns>The cultureInfo of the new language</returns>
        public CultureInfo ApplyLanguage(Language lang)
        {
            // get the culture info
            var cultureInfo = GetCulture(lang);

            // Thread Culture
            Thread.CurrentThread.CurrentCulture = cultureInfo;
            // UI culture drives resource lookup, including
            // LocalizedDescriptionAttribute.Description, so it must change along with formatting
            // culture.
            Thread.CurrentThread.CurrentUICulture = cultureInfo;

            // Default Thread Culture
            CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
            // Defaults apply only to threads started afterwards; threads already running keep
            // their previous culture.
            CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;

            // resources culture
            Resources.Culture = cultureInfo;

            // Update language manager Language and culture
            this.CurrentLanguage = lang;
            // State is updated last, so an exception from GetCulture leaves the manager unchanged.
            this.CurrentCulture = cultureInfo;

            // return new culture
            return cultureInfo;
        }
        #endregion
    }
}
