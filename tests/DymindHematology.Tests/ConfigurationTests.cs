using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DymindHematology.Configuration;
using Newtonsoft.Json;
using Xunit;

namespace DymindHematology.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void SavedConfigurationLoadsWithEveryField()
        {
            var config = new DymindAdapterConfiguration
            {
                AdapterHost = "127.0.0.1", AdapterPort = 2575, EquipmentId = "DYM-7", SendingApplication = "LAB",
                TcpListenPort = 5200, EnableDatabaseLogging = false, DatabasePath = "x/y.db", LogRetentionDays = 9,
                NotificationServerUrl = "http://127.0.0.1:8085", NotificationPollIntervalSeconds = 15
            };
            DymindConfigurationManager.SaveConfiguration(config);

            Assert.True(DymindConfigurationManager.ConfigFileExists());
            Assert.Equal(JsonConvert.SerializeObject(config), JsonConvert.SerializeObject(DymindConfigurationManager.LoadConfiguration()));
        }

        [Fact]
        public void BrokenConfigurationIsReportedAndTheFormClosesWithoutCrash()
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dymind_config.json"), "{broken");
            Exception? error = null;
            bool reported = false;
            var ui = new Thread(() =>
            {
                // The error box is modal; a timer on the same thread answers it as a user would.
                using (var timer = new System.Windows.Forms.Timer { Interval = 300 })
                {
                    timer.Tick += (s, e) =>
                    {
                        var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Ошибка");
                        reported |= box != null;
                        box?.Close();
                    };
                    timer.Start();
                    try { new MainForm().Dispose(); }
                    catch (Exception ex) { error = ex; }
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(30000), "the error box was not answered");
            Assert.True(reported);
            Assert.Null(error);
        }

        [Fact]
        public void ValidatorRefusesEachInvalidField()
        {
            DymindAdapterConfiguration Valid() => new DymindAdapterConfiguration { EquipmentId = "DYM-1", AdapterHost = "127.0.0.1", AdapterPort = 2575 };
            Assert.True(new DymindConfigValidator(Valid()).Validate().IsValid);

            var invalid = new[]
            {
                (Valid().With(c => c.EquipmentId = " "), "Equipment ID"),
                (Valid().With(c => c.AdapterHost = ""), "хост адаптера"),
                (Valid().With(c => c.AdapterPort = 0), "Порт адаптера"),
                (Valid().With(c => c.AdapterPort = 65536), "Порт адаптера"),
                (Valid().With(c => c.TcpListenPort = 70000), "TCP-порт"),
            };
            foreach (var (config, field) in invalid)
            {
                var result = new DymindConfigValidator(config).Validate();
                Assert.False(result.IsValid);
                Assert.Contains(result.Errors, e => e.Contains(field));
            }
        }
    }

    internal static class ConfigurationExtensions
    {
        public static DymindAdapterConfiguration With(this DymindAdapterConfiguration config, System.Action<DymindAdapterConfiguration> change)
        {
            change(config);
            return config;
        }
    }
}
