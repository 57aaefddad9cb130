/*
 * Lists the languages that ILanguageManager maps to and from CultureInfo; each member's attribute
 * names a resource key in Resources for its description.
 */
namespace Telvevan.FSConnect.Localization
{
    /// <summary>
    /// No explicit values, so members number in order from SimplifiedChinese = 0 to French = 5;
    /// reordering changes these numbers.
    /// </summary>
    public enum Language
    {
        [LocalizedDescription("Lang_SimplifiedChinese", typeof(Resources))]
        SimplifiedChinese,

        [LocalizedDescription("Lang_TraditionalChinese", typeof(Resources))]
        TraditionalChinese,

        [LocalizedDescription("Lang_Japanese", typeof(Resources))]
        Japanese,

        [LocalizedDescription("Lang_Korean", typeof(Resources))]
        Korean,

        [LocalizedDescription("Lang_English", typeof(Resources))]
        English,

        [LocalizedDescription("Lang_French", typeof(Resources))]
        French,
    }
}
