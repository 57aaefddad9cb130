/*
 * Supplies MySQL connections built from a stored connection string and writes a plain SQL dump of
 * every base table. BackupDb first reads the table list, then for each table writes a DROP, the
 * CREATE statement and one INSERT per row. ToSqlLiteral turns each column value into a literal for
 * those INSERTs. Name defaults to "Main" and becomes part of the backup file name.
 */
using Telvevan.Core.Data;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Telvevan.Core.Data.MySql
{
    public class MySqlDBProvider : IDBProvider
    {
        public MySqlDBProvider(string connectionString)
        {
            this.ConnectionString = connectionString;
            this.Name = "Main";
        }

        public virtual string Name { get; set; }

        public IDbBackupManager BackupManager { get; set; }

        public Telvevan.Core.Data.DbType DbType => Telvevan.Core.Data.DbType.MySQL;

        public IDbConnection CreateConnection()
        {        
            // Each call returns a new, unopened connection; the caller opens and disposes it.
            return new MySqlConnection(this.ConnectionString);
        }

        public string ConnectionString { get; set; }

        /// <summary>
        /// Writes a SQL dump of the database (table definitions and rows) to
        /// Temp{Name}{DbType}.yyyyMMdd_HHmmss under Destination and renames it once complete, as
        /// the SQLite provider does with its file copy. A cancelled backup keeps the Temp name.
        /// </summary>
        public void BackupDb(object options, CancellationToken? token = null)
        {
            if (!(options is FileBasedBackupOptions fileBasedOptions))
                throw new ArgumentException("options should be the type of FileBasedBackupOptions");

            // CreateDirectory does nothing when the folder already exists, so repeated backups to
            // one destination work.
            Directory.CreateDirectory(fileBasedOptions.Destination);
            string backupFile = $"Temp{Name}{DbType}.{DateTime.Now.ToString("yyyyMMdd_HHmmss")}";
            string backupPath = Path.Combine(fileBasedOptions.Destination, backupFile);

            using (var conn = new MySqlConnection(ConnectionString))
            using (var writer = new StreamWriter(backupPath))
            {
                conn.Open();
                // Names are collected before dumping because a MySqlConnection allows only one
                // open reader at a time, and each table needs further commands.
                var tables = new System.Collections.Generic.List<string>();
                using (var cmd = new MySqlCommand("SHOW FULL TABLES WHERE Table_type = 'BASE TABLE'", conn))
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        tables.Add(reader.GetString(0));

                foreach (var table in tables)
                {
                    // Checked only between tables, so a table already started is written in full;
                    // returning here skips the File.Move.
                    if (token?.IsCancellationRequested == true)
                        return;
                    using (var cmd = new MySqlCommand($"SHOW CREATE TABLE `{table}`", conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        reader.Read();
                        // Writing DROP before CREATE lets the dump be replayed over an existing
                        // schema.
                        writer.WriteLine($"DROP TABLE IF EXISTS `{table}`;");
                        // Column 1 of SHOW CREATE TABLE holds the statement; column 0 is the table
                        // name.
                        writer.WriteLine(reader.GetString(1) + ";");
                    }
                    using (var cmd = new MySqlCommand($"SELECT * FROM `{table}`", conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var values = new string[reader.FieldCount];
                            for (int i = 0; i < reader.FieldCount; i++)
                                values[i] = ToSqlLiteral(reader.GetValue(i));
                            // Values are listed in column order without column names, which
                            // matches the CREATE statement written just above.
                            writer.WriteLine($"INSERT INTO `{table}` VALUES ({string.Join(", ", values)});");
                        }
                    }
                }
            }
            File.Move(backupPath, Path.Combine(fileBasedOptions.Destination, backupFile.Replace("Temp", string.Empty)));
        }

        private static string ToSqlLiteral(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return "NULL";
                case byte[] bytes:
                    // Bytes {0x0A, 0xFF} give "0A-FF", then 0x0AFF; an empty array has no hex
                    // digits, so it is written as ''.
                    return bytes.Length == 0 ? "''" : "0x" + BitConverter.ToString(bytes).Replace("-", string.Empty);
                case bool b:
                    return b ? "1" : "0";
                case DateTime dt:
                    return "'" + dt.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "'";
                // Enum, TimeSpan and Guid implement IFormattable but need quoting, so they fall to
                // the default case; the invariant culture writes 1.5 rather than 1,5.
                case IFormattable number when !(value is Enum) && !(value is TimeSpan) && !(value is Guid):
                    return number.ToString(null, CultureInfo.InvariantCulture);
                default:
                    // EscapeString escapes quotes and backslashes so the text stays inside the
                    // single quotes.
                    return "'" + MySqlHelper.EscapeString(Convert.ToString(value, CultureInfo.InvariantCulture)) + "'";
            }
        }
    }
}
