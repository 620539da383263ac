/*
 * Adapts two host-supplied delegates to IClientNotificationLog, so the notification service can
 * log without knowing the host's logger type; each call is forwarded unchanged.
 */
using System;

namespace EasyAnalyzerGateway.ClientNotifications.Logging
{
    public interface IClientNotificationLog
    {
        void Warning(string message);
        /// <summary>
        /// errorCode and exception may be null and are passed on as they are.
        /// </summary>
        void Error(string message, Exception? exception, string? errorCode);
    }

    /// <summary>Hands the notification service's log lines to the host's own logger.</summary>
    public class DelegateClientNotificationLog : IClientNotificationLog
    {
        private readonly Action<string> _warning;
        private readonly Action<string, Exception?, string?> _error;

        public DelegateClientNotificationLog(Action<string> warning, Action<string, Exception?, string?> error)
        {
            _warning = warning;
            _error = error;
        }

        public void Warning(string message) => _warning(message);

        public void Error(string message, Exception? exception, string? errorCode) => _error(message, exception, errorCode);
    }
}
