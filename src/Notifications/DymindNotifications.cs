using System;
using System.Data.Common;
using System.Net.Http;
using DymindHematology.Configuration;
using EasyAnalyzerGateway.ClientNotifications.Data;
using EasyAnalyzerGateway.ClientNotifications.Services;
using EasyAnalyzerGateway.Core.Data;

namespace DymindHematology.Notifications
{
    /// <summary>Notifications live in the client's own results database.</summary>
    public class DymindNotificationDatabase : IClientNotificationDatabase
    {
        private readonly DatabaseManager _databaseManager;

        public DymindNotificationDatabase(DatabaseManager databaseManager)
        {
            _databaseManager = databaseManager;
        }

        public DbConnection OpenConnection() => _databaseManager.GetConnection();
    }

    public class DymindNotificationConfiguration : IClientNotificationConfiguration
    {
        private readonly DymindAdapterConfiguration _config;

        public DymindNotificationConfiguration(DymindAdapterConfiguration config)
        {
            _config = config;
        }

        public string ServerUrl => _config.NotificationServerUrl;
        public int PollIntervalSeconds => _config.NotificationPollIntervalSeconds;
        // The equipment id tells the server which client is asking.
        public string ClientId => _config.EquipmentId;
    }

    /// <summary>Owns the HttpClient behind the notification transport, so MainForm can dispose it on restart.</summary>
    public class DymindNotificationTransportHost : IDisposable
    {
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public DymindNotificationTransportHost(DymindAdapterConfiguration config)
        {
            Transport = new HttpClientNotificationTransport(_httpClient, config.NotificationServerUrl);
        }

        public IClientNotificationTransport Transport { get; }

        public void Dispose() => _httpClient.Dispose();
    }
}
