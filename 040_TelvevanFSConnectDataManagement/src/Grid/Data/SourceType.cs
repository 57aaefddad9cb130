namespace Telvevan.FSConnect.DataManagement.Gird.Data
{
    public enum SourceType
    {
        EXCEL,
        DATABASELEFT,
        DATABASEINNER
    }
}
