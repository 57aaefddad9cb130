/*
 * Enumerates three source kinds: an Excel file and two database variants.
 */
namespace Telvevan.FSConnect.DataManagement.Grid.Data
{
    public enum SourceType
    {
        EXCEL,
        DATABASELEFT,
        DATABASEINNER
    }
}
