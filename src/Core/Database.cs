/*
 * Keeps every analysis result, with the outcome of sending it to the adapter, in a SQLite file and
 * reads recent rows back for display. DatabaseManager creates the folder and the table and hands
 * out a new open connection per call. The repository writes one row per result on a pool thread
 * and reads rows synchronously into a DataTable with captioned columns and a derived status.
 * InitializeDatabase must run before the repository is used, since only it creates the table.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Models;
using Mono.Data.Sqlite;

namespace EasyAnalyzerGateway.Core.Data
{
    /// <summary>The SQLite file that holds every result with its send outcome.</summary>
    public class DatabaseManager : IDisposable
    {
        private readonly string _dbPath;

        public DatabaseManager(string dbPath)
        {
            _dbPath = dbPath;
        }

        public void InitializeDatabase()
        {
            // GetFullPath resolves a relative path such as data/dymind.db against the current
            // working directory. The parent folder is created because SQLite creates a missing
            // file but not missing folders.
            string? folder = Path.GetDirectoryName(Path.GetFullPath(_dbPath));
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            using (var conn = GetConnection())
            using (var cmd = conn.CreateCommand())
            {
                // success and ack_status, together with raw_ack, decide the status text that
                // GetRecentResults shows; results holds all analytes as one text.
                cmd.CommandText = @"CREATE TABLE IF NOT EXISTS analysis_results (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    received_at TEXT NOT NULL,
                    equipment_id TEXT,
                    specimen_id TEXT,
                    analysis_datetime TEXT,
                    sample_type TEXT,
                    results TEXT,
                    success INTEGER NOT NULL,
                    ack_status TEXT NOT NULL,
                    send_message TEXT,
                    ack_control_id TEXT,
                    raw_hl7 TEXT,
                    hl7_message TEXT,
                    raw_ack TEXT)";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>A new open connection; the caller disposes it.</summary>
        public SqliteConnection GetConnection()
        {
            var conn = new SqliteConnection($"Data Source={_dbPath}");
            conn.Open();
            return conn;
        }

        public void Dispose()
        {
            // Connections are opened and disposed per call, so nothing stays open here.
        }
    }

    public interface IAnalysisResultRepository
    {
        Task SaveAnalysisResultAsync(AnalysisResult result, SendResult sendResult, string equipmentId,
            string rawHl7, string hl7Message, string? rawAck);

        /// <summary>The newest rows first, with a status text; only one specimen id when given.</summary>
        DataTable GetRecentResults(int limit, string? specimenId);
    }

    public class AnalysisResultRepository : IAnalysisResultRepository
    {
        private readonly DatabaseManager _database;

        public AnalysisResultRepository(DatabaseManager database)
        {
            _database = database;
        }

        public Task SaveAnalysisResultAsync(AnalysisResult result, SendResult sendResult, string equipmentId,
            string rawHl7, string hl7Message, string? rawAck)
        {
            // The synchronous ADO.NET calls run on a pool thread so the awaiting caller is not
            // blocked; an exception ends up in the returned task.
            return Task.Run(() =>
            {
                using (var conn = _database.GetConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"INSERT INTO analysis_results (received_at, equipment_id, specimen_id,
                        analysis_datetime, sample_type, results, success, ack_status, send_message, ack_control_id,
                        raw_hl7, hl7_message, raw_ack) VALUES (@receivedAt, @equipmentId, @specimenId, @analysisDateTime,
                        @sampleType, @results, @success, @ackStatus, @sendMessage, @ackControlId, @rawHl7, @hl7Message, @rawAck)";
                    // received_at is the local time when the row is written.
                    cmd.Parameters.AddWithValue("@receivedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@equipmentId", equipmentId);
                    cmd.Parameters.AddWithValue("@specimenId", result.SpecimenId);
                    cmd.Parameters.AddWithValue("@analysisDateTime", result.AnalysisDateTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    // Optional values are stored as NULL through DBNull rather than as empty text.
                    cmd.Parameters.AddWithValue("@sampleType", (object?)result.SampleType ?? DBNull.Value);
                    // Analytes are joined as key=value pairs: WBC=5.2 and HGB=140 become "WBC=5.2;
                    // HGB=140".
                    cmd.Parameters.AddWithValue("@results", string.Join("; ", result.Results.Select(r => $"{r.Key}={r.Value}")));
                    cmd.Parameters.AddWithValue("@success", sendResult.Success ? 1 : 0);
                    // The enum name is stored, which is what the 'Timeout' comparison in
                    // GetRecentResults matches.
                    cmd.Parameters.AddWithValue("@ackStatus", sendResult.Status.ToString());
                    cmd.Parameters.AddWithValue("@sendMessage", sendResult.Message);
                    cmd.Parameters.AddWithValue("@ackControlId", (object?)sendResult.AckControlId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@rawHl7", rawHl7);
                    cmd.Parameters.AddWithValue("@hl7Message", hl7Message);
                    // A missing ACK must be stored as NULL, because the status query recognises an
                    // offline skip by raw_ack IS NULL.
                    cmd.Parameters.AddWithValue("@rawAck", (object?)rawAck ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            });
        }

        /// <summary>
        /// Status example: success 0 with ack_status Timeout and no stored ACK reads as adapter
        /// unavailable; the same row with an ACK stored reads as adapter error; success 1 always
        /// reads as sent.
        /// </summary>
        public DataTable GetRecentResults(int limit, string? specimenId)
        {
            using (var conn = _database.GetConnection())
            using (var cmd = conn.CreateCommand())
            {
                // MainForm stores an offline skip as Timeout with no ACK; that is what tells
                // "adapter offline" apart from an adapter that answered with an error.
                cmd.CommandText = @"SELECT id AS ""№"", received_at AS ""Получено"", specimen_id AS ""Номер пробы"",
                    results AS ""Показатели"",
                    CASE WHEN success = 1 THEN 'Отправлено'
                         WHEN ack_status = 'Timeout' AND raw_ack IS NULL THEN 'Адаптер недоступен'
                         ELSE 'Ошибка адаптера' END AS ""Статус"",
                    send_message AS ""Ответ"", raw_hl7, hl7_message, raw_ack
                    FROM analysis_results
                    WHERE @specimenId IS NULL OR specimen_id = @specimenId
                    ORDER BY id DESC LIMIT @limit";
                // Blank input becomes NULL, which makes the WHERE test true for every row, so one
                // query serves both the filtered and the unfiltered list. Other input is trimmed,
                // so " 123 " matches 123.
                cmd.Parameters.AddWithValue("@specimenId", string.IsNullOrWhiteSpace(specimenId) ? (object)DBNull.Value : specimenId!.Trim());
                // Ordering by the autoincrement id descending puts the newest rows first, and
                // LIMIT then keeps that many.
                cmd.Parameters.AddWithValue("@limit", limit);
                var table = new DataTable();
                using (var reader = cmd.ExecuteReader())
                    table.Load(reader);
                return table;
            }
        }
    }
}
