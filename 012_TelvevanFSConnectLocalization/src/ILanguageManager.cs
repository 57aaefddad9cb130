using System.Globalization;


namespace Telvevan.FSConnect.Localization
{
    /// <summary>
    /// Gère les changements de culture
    /// </summary>
    public interface ILanguageManager
    {
        /// <summary>
        /// Retourne la culture de la langue
        /// </summary>
        CultureInfo GetCulture(Language lang);

        /// <summary>
        /// Appplique la langue et retourne la culture
        /// </summary>
        CultureInfo ApplyLanguage(Language lang);

        /// <summary>
        /// Retourne la valeur de la culture actuelle
        /// </summary>
        Language CurrentLanguage { get; }

        /// <summary>
        /// Retourne la culture actuelle
        /// </summary>
        CultureInfo CurrentCulture
        { get; }

        /// <summary>
        /// Returns the language that matches the given culture. This is the reverse of GetCulture.
        /// </summary>
        Language GetLanguage(CultureInfo culture);
        /// <summary>
        /// Same lookup as the overload above, but starting from a culture name instead of a
        /// CultureInfo.
        /// </summary>
        Language GetLanguage(string cultureName);
    }
}
