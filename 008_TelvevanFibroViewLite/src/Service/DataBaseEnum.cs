namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// The three databases the SQLite to MySQL migration copies: the main one, the connectivity
    /// one and the connectivity log.
    /// </summary>
    public enum DataBaseEnum
    {
        FSConnect,
        Connectivity,
        ConnectivityLog
    }
}
