/*
 * Tracks whether the adapter's host and port accept a TCP connection. A timer stays idle until
 * Start and then checks every 30 seconds. Each check opens a fresh TcpClient on a pool thread,
 * waits at most 3 seconds, updates IsOnline and raises StatusChanged, logging only a change from
 * online to offline.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Configuration;
using EasyAnalyzerGateway.Core.Logging;

namespace EasyAnalyzerGateway.Core.Adapters
{
    /// <summary>Checks every 30 s whether the adapter accepts a TCP connection.</summary>
    public class AdapterMonitor : IDisposable
    {
        private const int CheckIntervalMs = 30000;
        private const int ConnectTimeoutMs = 3000;
        private readonly AdapterConfiguration _config;
        private readonly ErrorLogger? _logger;
        private readonly Timer _timer;

        public event EventHandler<bool>? StatusChanged;

        public bool IsOnline { get; private set; }

        public AdapterMonitor(AdapterConfiguration config, ErrorLogger? logger)
        {
            _config = config;
            _logger = logger;
            // The timer is created disarmed, with both times infinite; Start and Stop only change
            // its schedule.
            _timer = new Timer(_ => CheckAvailability(), null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// The first timed check comes after 30 s; an immediate status needs a direct
        /// CheckAvailability call.
        /// </summary>
        public void Start() => _timer.Change(CheckIntervalMs, CheckIntervalMs);

        public void Stop() => _timer.Change(Timeout.Infinite, Timeout.Infinite);

        /// <summary>
        /// Runs the check off the calling thread and raises StatusChanged after every check, since
        /// MainForm waits for it to replace "checking".
        /// </summary>
        public void CheckAvailability()
        {
            Task.Run(async () =>
            {
                bool online;
                using (var client = new TcpClient())
                {
                    try
                    {
                        var connect = client.ConnectAsync(_config.AdapterHost, _config.AdapterPort);
                        // If the connect has not finished within 3 s, the delay wins and the
                        // result is offline. A connect that ends in an error can win the race, but
                        // Connected is then false.
                        online = await Task.WhenAny(connect, Task.Delay(ConnectTimeoutMs)) == connect && client.Connected;
                    }
                    catch (Exception)
                    {
                        online = false;
                    }
                }
                // IsOnline starts false, so a failed first check logs nothing.
                if (IsOnline && !online)
                    _logger?.LogWarning($"Adapter {_config.AdapterHost}:{_config.AdapterPort} is not reachable");
                IsOnline = online;
                // Raised on a pool thread after every check, whether or not the status changed, so
                // a handler that touches controls must marshal to the UI thread.
                StatusChanged?.Invoke(this, online);
            });
        }

        public void Dispose() => _timer.Dispose();
    }
}
