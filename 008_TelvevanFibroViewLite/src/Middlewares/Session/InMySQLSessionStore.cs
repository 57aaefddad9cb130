/*
 * Persists sessions as rows of a "sessions" table and stores the properties as a flat XML document
 * in the data column. Each call opens its own connection, runs one parameterized statement and
 * disposes both. Every exception is swallowed, so callers see only false or null on failure.
 * Values are written with ToString and read back as strings, so a DateTime stored under "Expires"
 * comes back as its text form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using MySql.Data.MySqlClient;

namespace Telvevan.FibroViewLite.Middlewares.Session
{
    public class InMySQLSessionStore : ISessionStore
    {
        /// <summary>
        /// Supplied once at construction and used by each call to open a new connection.
        /// </summary>
        private readonly string _connectionString;
        // ReSharper disable once InconsistentNaming

        public InMySQLSessionStore(string connString)
        {
            _connectionString = connString;
        }

        public async Task<bool> Add(string sessionId, DateTime? expires, IEnumerable<KeyValuePair<string, object>> properties)
        {
            try
            {
                using (var connection = new MySqlConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    var query = "INSERT INTO sessions (session_id, expires, data) VALUES (@SessionId, @Expires, @Data)";
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@SessionId", sessionId);
                        command.Parameters.AddWithValue("@Expires", expires);
                        command.Parameters.AddWithValue("@Data", this.Serialize(properties) ?? string.Empty);
                        // True when a row was inserted; any database error, such as a constraint
                        // violation on session_id, lands in the catch and yields false.
                        return await command.ExecuteNonQueryAsync() > 0;
                    }
                }
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
                // ignored
            }
            return false;
        }

        public async Task<bool> Delete(string sessionId)
        {
            try
            {
                using (var connection = new MySqlConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    var query = "DELETE FROM sessions WHERE session_id = @SessionId";
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@SessionId", sessionId);

                        // False both when no row matched and when the delete threw.
                        return await command.ExecuteNonQueryAsync() > 0;
                    }
                }
            }

            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
                // ignored
            }
            return false;
        }

        public async Task<IEnumerable<KeyValuePair<string, object>>> FindById(string sessionId)
        {
            try
            {
                using (var connection = new MySqlConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    // LIMIT 1 reads at most one row; only the data column is used afterwards.
                    var query = @"SELECT session_id, expires, created_at, updated_at, data FROM sessions WHERE session_id = @SessionId LIMIT 1";
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@SessionId", sessionId);
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            // A missing row or a non-string data column, such as a NULL that the
                            // reader returns as DBNull, falls through to the null result below.
                            if (reader.Read() && reader["data"] is string)
                            {
                                return this.Deserialize((string)reader["data"]);
                            }
                        }
                    }
                }
            }

            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
                // ignored
            }
            return null;
        }

        public async Task<bool> Update(string sessionId, DateTime? expires, IEnumerable<KeyValuePair<string, object>> properties)
        {
            try
            {
                using (var connection = new MySqlConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    // Only an existing row changes; a missing id affects zero rows and so returns
                    // false, and no row is inserted.
                    var query = "UPDATE sessions SET expires = @Expires, data = @Data WHERE session_id = @SessionId";
                    using (var command = new MySqlCommand(query, connection))
                    {
                        // Parameters are bound by name, so their order here need not match the
                        // query text.
                        command.Parameters.AddWithValue("@Data", this.Serialize(properties) ?? string.Empty);
                        command.Parameters.AddWithValue("@Expires", expires);
                        command.Parameters.AddWithValue("@SessionId", sessionId);
                        return await command.ExecuteNonQueryAsync() > 0;
                    }
                }
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
                // ignored
            }

            return false;
        }

        private string Serialize(IEnumerable<KeyValuePair<string, object>> data)
        {
            // A null list is stored as an empty document with a different root name; Deserialize
            // reads only the root's children, so it returns an empty list for this.
            if (data == null)
            {
                return "<?xml version=\"1.0\" encoding=\"utf-8\"?><Settings />";
            }
            // Pairs with null values are dropped, and each key becomes an element name, so
            // ("UserId", 42) becomes <UserId>42</UserId>. A key that is not a valid XML name
            // throws, and the calling method returns false.
            var dataXml = new XElement("Properties", from kvp in data where kvp.Value != null select new XElement(kvp.Key, kvp.Value.ToString()));
            using (var sw = new StringWriter())
            {
                dataXml.Save(sw, SaveOptions.DisableFormatting);
                return sw.ToString();
            }
        }

        private IEnumerable<KeyValuePair<string, object>> Deserialize(string xmlString)
        {
            if (string.IsNullOrWhiteSpace(xmlString))
            {
                return new List<KeyValuePair<string, object>>();
            }
            using (var sw = new StringReader(xmlString))
            {
                var dataXml = XDocument.Load(sw);
                // Each child of the root becomes one pair of its local name and text, with nested
                // markup flattened into its concatenated text. A malformed string throws into
                // FindById's catch, which returns null.
                return dataXml.Root.Elements().Select(element => new KeyValuePair<string, object>(element.Name.LocalName, element.Value)).ToList();
            }
        }
    }
}
