/*
 * Keeps each client's notifications in a SQL table of its own and records which of them were read.
 * The schema class builds the per-client table name and creates the table, and the repository
 * derives the same name from the same key. EnsureTables must therefore run for a key before a
 * repository for that key reads or writes. Each repository method opens its own connection through
 * IClientNotificationDatabase and disposes it, and writes pass their values through the shared
 * Execute helper as command parameters. The primary key on id is what lets StoreNew report only
 * notifications it has not seen before.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace EasyAnalyzerGateway.ClientNotifications.Data
{
    /// <summary>
    /// The string properties start empty, so a field that is absent from the fetched JSON stays an
    /// empty string rather than null.
    /// </summary>
    public class ClientNotification
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Message { get; set; } = "";
        public DateTime CreatedAt { get; set; }
    }

    public interface IClientNotificationDatabase
    {
        /// <summary>
        /// The repository uses the returned connection straight away without calling Open, so it is
        /// expected to come back open; each repository method disposes it.
        /// </summary>
        DbConnection OpenConnection();
    }

    /// <summary>One notification table a client, named for its key, so clients sharing a file keep apart.</summary>
    public static class ClientNotificationSchema
    {
        /// <summary>
        /// For the key "a1" the name is client_notifications_a1, and the repository derives the
        /// same name, so schema and repository must be given the same key.
        /// </summary>
        public static string TableName(string clientKey) => $"client_notifications_{clientKey}";

        public static void EnsureTables(DbConnection connection, string clientKey)
        {
            using (var cmd = connection.CreateCommand())
            {
                // IF NOT EXISTS lets this run on every start. is_read defaults to 0, so every
                // newly inserted row counts as unread. created_at is text in the round-trip form
                // that StoreNew writes.
                cmd.CommandText = $@"CREATE TABLE IF NOT EXISTS {TableName(clientKey)} (
                    id TEXT PRIMARY KEY,
                    title TEXT NOT NULL,
                    message TEXT NOT NULL,
                    created_at TEXT NOT NULL,
                    is_read INTEGER NOT NULL DEFAULT 0)";
                cmd.ExecuteNonQuery();
            }
        }
    }

    public class ClientNotificationRepository
    {
        private readonly IClientNotificationDatabase _database;
        private readonly string _table;

        public ClientNotificationRepository(IClientNotificationDatabase database, string clientKey)
        {
            _database = database;
            _table = ClientNotificationSchema.TableName(clientKey);
        }

        /// <summary>Stores each notification once; returns those not stored before.</summary>
        public List<ClientNotification> StoreNew(IEnumerable<ClientNotification> notifications)
        {
            var added = new List<ClientNotification>();
            using (var conn = _database.OpenConnection())
            {
                foreach (var notification in notifications)
                {
                    // INSERT OR IGNORE skips a row whose id already exists, and ExecuteNonQuery
                    // then reports 0 rows. Example: fetching A and B while A is already stored
                    // gives 0 for A and 1 for B, so only B is returned.
                    int inserted = Execute(conn, $"INSERT OR IGNORE INTO {_table} (id, title, message, created_at) VALUES (@id, @title, @message, @createdAt)",
                        ("@id", notification.Id), ("@title", notification.Title), ("@message", notification.Message),
                        ("@createdAt", notification.CreatedAt.ToString("o", CultureInfo.InvariantCulture)));
                    if (inserted > 0)
                        added.Add(notification);
                }
            }
            return added;
        }

        /// <summary>Notifications not yet seen in the history.</summary>
        public int CountPendingVisualUnread()
        {
            using (var conn = _database.OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Counts rows still at the default is_read 0; MarkAllRead is what sets them to 1.
                cmd.CommandText = $"SELECT COUNT(*) FROM {_table} WHERE is_read = 0";
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        public List<ClientNotification> GetHistory()
        {
            var history = new List<ClientNotification>();
            using (var conn = _database.OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // The "o" strings put the year first in fixed positions, so for timestamps written
                // with the same offset, sorting the text in descending order lists the newest
                // first.
                cmd.CommandText = $"SELECT id, title, message, created_at FROM {_table} ORDER BY created_at DESC";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        history.Add(new ClientNotification
                        {
                            Id = reader.GetString(0),
                            Title = reader.GetString(1),
                            Message = reader.GetString(2),
                            CreatedAt = DateTime.Parse(reader.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                        });
                    }
                }
            }
            return history;
        }

        public void MarkAllRead()
        {
            using (var conn = _database.OpenConnection())
                Execute(conn, $"UPDATE {_table} SET is_read = 1 WHERE is_read = 0");
        }

        /// <summary>
        /// Binds each (name, value) pair as a command parameter and returns the affected row count,
        /// which StoreNew reads to detect a duplicate id.
        /// </summary>
        private static int Execute(DbConnection conn, string sql, params (string Name, object Value)[] parameters)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                foreach (var (name, value) in parameters)
                {
                    var parameter = cmd.CreateParameter();
                    parameter.ParameterName = name;
                    parameter.Value = value;
                    cmd.Parameters.Add(parameter);
                }
                return cmd.ExecuteNonQuery();
            }
        }
    }
}
