/*
 * Writes timestamped, levelled lines tagged with the equipment id to one log file a day, in a
 * folder beside the executable, and removes old files with the same prefix when it is constructed.
 * Every write goes through one locked method, so lines from different threads do not interleave,
 * and an IOException while writing or cleaning up is swallowed. The detailed LogError overload
 * formats a failed send into indented lines and passes them to the plain overload.
 */
using System;
using System.IO;
using System.Text;
using EasyAnalyzerGateway.Core.Models;

namespace EasyAnalyzerGateway.Core.Logging
{
    /// <summary>
    /// Appends dated lines to one file a day ({prefix}_yyyyMMdd.log) and deletes its own files
    /// older than the retention. Thread-safe: the TCP, monitor and UI threads all log.
    /// </summary>
    public class ErrorLogger
    {
        private readonly object _lock = new object();
        private readonly string _equipmentId;
        private readonly string _logDirectory;
        private readonly string _filePrefix;

        public ErrorLogger(string equipmentId, string logDirectory, int retentionDays, string filePrefix)
        {
            _equipmentId = equipmentId;
            // A relative directory such as "logs" lands under the executable's folder; an absolute
            // one is used as it is, because Path.Combine keeps a rooted second part.
            _logDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logDirectory);
            _filePrefix = filePrefix;
            // Cleanup runs only here, once per logger instance.
            DeleteOldLogs(retentionDays);
        }

        public void LogError(string message, Exception? exception = null, string? errorCode = null)
        {
            var text = new StringBuilder(message);
            if (errorCode != null)
                text.Append($" [code {errorCode}]");
            if (exception != null)
                text.Append(Environment.NewLine).Append(exception);
            Write("ERROR", text.ToString());
        }

        public void LogWarning(string message) => Write("WARNING", message);

        public void LogError(string message, SendResult sendResult, string? specimenId, string? adapterHost,
            int adapterPort, byte[]? hl7Message, Exception? exception)
        {
            var text = new StringBuilder(message).AppendLine()
                .AppendLine($"  Specimen ID: {specimenId ?? "N/A"}, Adapter: {adapterHost ?? "N/A"}:{adapterPort}")
                .AppendLine($"  Send status: {sendResult.Status}, Message: {sendResult.Message}, ACK control ID: {sendResult.AckControlId ?? "N/A"}")
                .AppendLine($"  ACK: {sendResult.RawAck ?? "(none)"}");
            if (hl7Message != null)
                text.AppendLine($"  HL7 sent: {Encoding.UTF8.GetString(hl7Message).Replace("\r", "\r\n    ")}");
            // TrimEnd drops the final line break, because Write adds its own.
            LogError(text.ToString().TrimEnd(), exception);
        }

        private void Write(string level, string message)
        {
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(_logDirectory);
                    // The date is taken at each write, so a run that crosses midnight continues in
                    // a new file.
                    string file = Path.Combine(_logDirectory, $"{_filePrefix}_{DateTime.Now:yyyyMMdd}.log");
                    File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{_equipmentId}] {message}{Environment.NewLine}");
                }
                catch (IOException)
                {
                    // Logging must never take the client down; a locked or full disk loses the line.
                }
            }
        }

        private void DeleteOldLogs(int retentionDays)
        {
            if (!Directory.Exists(_logDirectory))
                return;
            foreach (var file in Directory.GetFiles(_logDirectory, $"{_filePrefix}_*.log"))
            {
                try
                {
                    // With 30 days, a file last written 31 days ago is deleted and one written 29
                    // days ago is kept; the test uses the last write time, not the date in the
                    // name.
                    if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-retentionDays))
                        File.Delete(file);
                }
                catch (IOException)
                {
                    // A file in use is left for the next start.
                }
            }
        }
    }
}
