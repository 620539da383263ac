/*
 * Fetches notifications for this client over HTTP on a timer, stores them through the repository,
 * and announces each one stored for the first time in the host's log, as a tray balloon and by one
 * UI refresh per poll. The configuration decides whether polling runs and how often. The transport
 * turns a GET into a list, and the polling service joins the parts and guards against overlapping
 * polls with an interlocked flag. Balloons go through the synchronization context captured at
 * construction, so the service has to be built on the UI thread. ShowHistory lists the stored
 * notifications in a dialog and clears the unread state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EasyAnalyzerGateway.ClientNotifications.Data;
using EasyAnalyzerGateway.ClientNotifications.Logging;
using Newtonsoft.Json;

namespace EasyAnalyzerGateway.ClientNotifications.Services
{
    public interface IClientNotificationConfiguration
    {
        /// <summary>Empty means no polling.</summary>
        string ServerUrl { get; }
        int PollIntervalSeconds { get; }
        string ClientId { get; }
    }

    public interface IClientNotificationTransport
    {
        Task<List<ClientNotification>> FetchAsync(string clientId, string version);
    }

    /// <summary>GET {server}/notifications?client=..&amp;version=.. answering a JSON array of notifications.</summary>
    public class HttpClientNotificationTransport : IClientNotificationTransport
    {
        private readonly HttpClient _httpClient;
        private readonly string _serverUrl;

        public HttpClientNotificationTransport(HttpClient httpClient, string serverUrl)
        {
            _httpClient = httpClient;
            _serverUrl = serverUrl.TrimEnd('/');
        }

        public async Task<List<ClientNotification>> FetchAsync(string clientId, string version)
        {
            string url = $"{_serverUrl}/notifications?client={Uri.EscapeDataString(clientId)}&version={Uri.EscapeDataString(version)}";
            using (var response = await _httpClient.GetAsync(url).ConfigureAwait(false))
            {
                // A non-success status throws HttpRequestException, which the polling service
                // catches and logs as a warning.
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A body of the JSON literal null deserializes to null, so an empty list is
                // returned instead.
                return JsonConvert.DeserializeObject<List<ClientNotification>>(json) ?? new List<ClientNotification>();
            }
        }
    }

    /// <summary>
    /// Polls the notification server at once and then at the interval, stores each notification
    /// once, and announces the new ones with a balloon and a log line.
    /// </summary>
    public class ClientNotificationPollingService : IDisposable
    {
        private readonly IClientNotificationConfiguration _config;
        private readonly IClientNotificationTransport _transport;
        private readonly ClientNotificationRepository _repository;
        private readonly IClientNotificationLog _log;
        private readonly Form _owner;
        private readonly NotifyIcon _notifyIcon;
        private readonly Func<string> _clientVersion;
        private readonly Action<string> _addLog;
        private readonly Action _refreshUi;
        // The balloon is shown on the thread that created the service (the UI thread in MainForm).
        private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
        private System.Threading.Timer? _timer;
        /// <summary>
        /// 1 while a poll is running and 0 otherwise; it is changed only through Interlocked.
        /// </summary>
        private int _polling;

        public ClientNotificationPollingService(IClientNotificationConfiguration config, IClientNotificationTransport transport,
            ClientNotificationRepository repository, IClientNotificationLog log, Form owner, NotifyIcon notifyIcon,
            Func<string> clientVersion, Action<string> addLog, Action refreshUi)
        {
            _config = config;
            _transport = transport;
            _repository = repository;
            _log = log;
            _owner = owner;
            _notifyIcon = notifyIcon;
            _clientVersion = clientVersion;
            _addLog = addLog;
            _refreshUi = refreshUi;
        }

        public void Start()
        {
            // With no server URL no timer is created, so PollAsync never runs and Dispose has
            // nothing to stop.
            if (string.IsNullOrWhiteSpace(_config.ServerUrl))
                return;
            // Intervals below one second are raised to one: 0 or -5 give 1000 ms, and 60 gives
            // 60000 ms.
            int intervalMs = Math.Max(1, _config.PollIntervalSeconds) * 1000;
            // A due time of 0 fires the first poll at once. The returned task is discarded, so
            // PollAsync catches its own exceptions.
            _timer = new System.Threading.Timer(_ => _ = PollAsync(), null, 0, intervalMs);
        }

        private async Task PollAsync()
        {
            // A slow server must not stack polls on top of each other.
            if (Interlocked.Exchange(ref _polling, 1) == 1)
                return;
            try
            {
                var fetched = await _transport.FetchAsync(_config.ClientId, _clientVersion()).ConfigureAwait(false);
                // StoreNew returns only the rows that were actually inserted, so a notification
                // fetched again on later polls is not announced again.
                var added = _repository.StoreNew(fetched);
                foreach (var notification in added)
                {
                    _addLog($"[Уведомление] {notification.CreatedAt:yyyy-MM-dd HH:mm} {notification.Title}: {notification.Message}");
                    // NotifyIcon properties are set through the captured UI context rather than on
                    // the timer thread running this poll.
                    OnUi(() =>
                    {
                        _notifyIcon.BalloonTipTitle = notification.Title;
                        _notifyIcon.BalloonTipText = notification.Message;
                        _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                        _notifyIcon.ShowBalloonTip(5000);
                    });
                }
                // The refresh runs once per poll, and only when something new was stored.
                if (added.Count > 0)
                    _refreshUi();
            }
            catch (Exception ex)
            {
                // The server may be down for a while; polling goes on at the next tick.
                _log.Warning($"Не удалось получить уведомления с {_config.ServerUrl}: {ex.Message}");
            }
            finally
            {
                // Released in finally so that a failed poll does not block every later tick.
                Interlocked.Exchange(ref _polling, 0);
            }
        }

        private void OnUi(Action action)
        {
            // Without a captured context, for example when the service was created off a UI
            // thread, the action runs on the polling thread.
            if (_uiContext != null)
                _uiContext.Post(_ => action(), null);
            else
                action();
        }

        /// <summary>Shows all notifications, newest first, and marks them read.</summary>
        public void ShowHistory()
        {
            var history = _repository.GetHistory();
            string text = history.Count == 0
                ? "Уведомлений нет."
                : string.Join("\r\n\r\n", history.Select(n => $"{n.CreatedAt:yyyy-MM-dd HH:mm}  {n.Title}\r\n{n.Message}"));
            using (var dialog = new Form { Text = "Уведомления", Size = new Size(500, 400), StartPosition = FormStartPosition.CenterScreen })
            {
                dialog.Controls.Add(new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    Text = text
                });
                // Rows are marked read before the modal dialog opens, so while it is shown the
                // unread count is already zero.
                _repository.MarkAllRead();
                dialog.ShowDialog(_owner);
            }
        }

        public void Dispose()
        {
            // Disposing the timer stops further ticks; a poll that is already running is not
            // waited for.
            _timer?.Dispose();
            _timer = null;
        }
    }
}
