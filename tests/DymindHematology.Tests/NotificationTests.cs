/*
 * Tests the notification poller against a local HTTP listener and against a port where nothing
 * listens. Poller builds a fresh temporary database with the notification tables, a repository
 * over it, and a polling service whose warnings and log lines land in this test's two lists. The
 * first test serves the same single notification on every request, waits for at least three polls,
 * then checks the query string sent, that the repeated notification was logged and stored only
 * once, and that marking all read clears the unread count. The second test waits for a warning and
 * checks that nothing was stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DymindHematology.Configuration;
using DymindHematology.Notifications;
using EasyAnalyzerGateway.ClientNotifications.Data;
using EasyAnalyzerGateway.ClientNotifications.Logging;
using EasyAnalyzerGateway.ClientNotifications.Services;
using EasyAnalyzerGateway.Core.Data;
using Xunit;

namespace DymindHematology.Tests
{
    public class NotificationTests
    {
        private readonly List<string> _logLines = new List<string>();
        private readonly List<string> _warnings = new List<string>();

        /// <summary>
        /// Each call makes a new database file named by a fresh GUID under the temp folder, so the
        /// two tests never see each other's stored notifications.
        /// </summary>
        private (ClientNotificationPollingService, ClientNotificationRepository) Poller(string serverUrl, HttpClient http)
        {
            var database = new DatabaseManager(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db"));
            database.InitializeDatabase();
            // The tables are ensured under the name "dymind" before the repository, built with the
            // same name, reads or writes them.
            using (var conn = database.GetConnection())
                ClientNotificationSchema.EnsureTables(conn, "dymind");
            var repository = new ClientNotificationRepository(new DymindNotificationDatabase(database), "dymind");
            var config = new DymindAdapterConfiguration { EquipmentId = "DYM-1", NotificationServerUrl = serverUrl, NotificationPollIntervalSeconds = 1 };
            var service = new ClientNotificationPollingService(new DymindNotificationConfiguration(config),
                new HttpClientNotificationTransport(http, serverUrl), repository,
                new DelegateClientNotificationLog(w => { lock (_warnings) _warnings.Add(w); }, (m, e, c) => { }),
                new Form(), new NotifyIcon(), () => "1.4.0", line => { lock (_logLines) _logLines.Add(line); }, () => { });
            return (service, repository);
        }

        [Fact]
        public void ServedNotificationIsStoredOnceAndUnreadUntilMarkedRead()
        {
            int port = FakeAdapter.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            int requests = 0;
            string? query = null;
            // The server thread answers every request with the same one-item array with id 7, so
            // each poll after the first brings a duplicate; the counter rises only after the
            // response is closed.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // Stopping the listener makes GetContext throw HttpListenerException or
                        // ObjectDisposedException, which the catches swallow to end this thread.
                        var context = listener.GetContext();
                        query = context.Request.Url.Query;
                        var body = Encoding.UTF8.GetBytes("[{\"id\":7,\"title\":\"Обновление\",\"message\":\"Версия 1.5\",\"createdAt\":\"2026-12-13T10:00:00\"}]");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                        Interlocked.Increment(ref requests);
                    }
                }
                catch (HttpListenerException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();

            using (var http = new HttpClient())
            {
                var (service, repository) = Poller($"http://127.0.0.1:{port}", http);
                using (service)
                {
                    service.Start();
                    // Waits at most about 10 seconds (100 × 100 ms) for three requests; leaving
                    // the using block disposes the service before the listener is stopped.
                    for (int i = 0; i < 100 && requests < 3; i++)
                        Thread.Sleep(100);
                }
                listener.Stop();

                Assert.True(requests >= 3);
                Assert.Equal("?client=DYM-1&version=1.4.0", query);
                // At least three polls returned id 7, yet one log line and one history entry show
                // the duplicates were dropped by id.
                Assert.Single(_logLines);
                Assert.Contains("Версия 1.5", _logLines[0]);
                Assert.Equal(1, repository.CountPendingVisualUnread());
                Assert.Equal("7", Assert.Single(repository.GetHistory()).Id);
                repository.MarkAllRead();
                Assert.Equal(0, repository.CountPendingVisualUnread());
            }
        }

        [Fact]
        public void UnreachableServerLeavesWarning()
        {
            using (var http = new HttpClient())
            {
                // FreePort releases the port it found, so nothing listens there and every poll
                // fails to connect.
                var (service, repository) = Poller($"http://127.0.0.1:{FakeAdapter.FreePort()}", http);
                using (service)
                {
                    service.Start();
                    for (int i = 0; i < 100 && _warnings.Count == 0; i++)
                        Thread.Sleep(100);
                }
                Assert.NotEmpty(_warnings);
                // A failed poll stores nothing, so the unread count stays at zero.
                Assert.Equal(0, repository.CountPendingVisualUnread());
            }
        }
    }
}
