/*
 * Holds the Dymind client's settings, reads and writes them as one indented JSON file beside the
 * executable, and checks the required values. Any read or parse failure comes back as a null
 * configuration, so callers test for null rather than catch. The validator runs every check and
 * collects each problem as a separate message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EasyAnalyzerGateway.Core.Configuration;
using Newtonsoft.Json;

namespace DymindHematology.Configuration
{
    public class DymindAdapterConfiguration : AdapterConfiguration
    {
        /// <summary>
        /// A file that lacks a field keeps these defaults, because the deserializer only sets the
        /// properties it finds.
        /// </summary>
        public int TcpListenPort { get; set; } = 5100;
        public bool EnableDatabaseLogging { get; set; } = true;
        public string DatabasePath { get; set; } = "data/dymind.db";
        public int LogRetentionDays { get; set; } = 30;
        /// <summary>Empty means no notification polling.</summary>
        public string NotificationServerUrl { get; set; } = "";
        public int NotificationPollIntervalSeconds { get; set; } = 60;
    }

    /// <summary>
    /// One JSON file beside the exe, so the tray and autostart find it whatever the working folder.
    /// </summary>
    public static class DymindConfigurationManager
    {
        /// <summary>
        /// BaseDirectory is the executable's folder, not the current working directory.
        /// </summary>
        private static string ConfigFilePath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dymind_config.json");

        public static bool ConfigFileExists() => File.Exists(ConfigFilePath);

        public static DymindAdapterConfiguration? LoadConfiguration()
        {
            try
            {
                // A file that holds only the JSON literal null also yields null.
                return JsonConvert.DeserializeObject<DymindAdapterConfiguration>(File.ReadAllText(ConfigFilePath));
            }
            catch (Exception)
            {
                // MainForm reports a null configuration and closes; a broken file must not crash it.
                return null;
            }
        }

        /// <summary>
        /// Overwrites the whole file with indented JSON; I/O errors are not caught here.
        /// </summary>
        public static void SaveConfiguration(DymindAdapterConfiguration config) =>
            File.WriteAllText(ConfigFilePath, JsonConvert.SerializeObject(config, Formatting.Indented));
    }

    public class ConfigValidationResult
    {
        public List<string> Errors { get; } = new List<string>();
        public bool IsValid => Errors.Count == 0;
    }

    public class DymindConfigValidator
    {
        private readonly DymindAdapterConfiguration _config;

        public DymindConfigValidator(DymindAdapterConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// Every check runs, so all problems are listed at once; an empty error list means valid.
        /// </summary>
        public ConfigValidationResult Validate()
        {
            var result = new ConfigValidationResult();
            if (string.IsNullOrWhiteSpace(_config.EquipmentId))
                result.Errors.Add("Не указан Equipment ID");
            if (string.IsNullOrWhiteSpace(_config.AdapterHost))
                result.Errors.Add("Не указан хост адаптера");
            if (!IsPort(_config.AdapterPort))
                result.Errors.Add("Порт адаптера должен быть от 1 до 65535");
            if (!IsPort(_config.TcpListenPort))
                result.Errors.Add("TCP-порт для анализатора должен быть от 1 до 65535");
            return result;
        }

        /// <summary>
        /// Both bounds are inclusive: 1 and 65535 pass, while 0 and 65536 fail.
        /// </summary>
        private static bool IsPort(int port) => port >= 1 && port <= 65535;
    }
}
