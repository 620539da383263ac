using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DymindHematology.Configuration;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Data;
using Xunit;
using Xunit.Abstractions;

// The configuration file beside the test assembly is shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("DymindHematology.Tests.MainFormFirst", "DymindHematology.Tests")]

namespace DymindHematology.Tests
{
    /// <summary>
    /// Mono posts every WinForms callback (await continuations included) to the thread that made
    /// the process's first control. In the program that is MainForm's thread; in the tests it is
    /// so only when MainForm is made before any other control.
    /// </summary>
    public class MainFormFirst : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName.Contains(nameof(MainFormTests)) ? 0 : 1);
    }

    public class MainFormTests
    {
        [Fact]
        public void AnalyzerResultIsForwardedToAdapterAndSaved()
        {
            int listenPort = FakeAdapter.FreePort();
            string dbPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "dymind.db");
            using (var adapter = new FakeAdapter(id => $"MSA|AA|{id}"))
            {
                DymindConfigurationManager.SaveConfiguration(new DymindAdapterConfiguration
                {
                    EquipmentId = "DYM-E2E", AdapterHost = "127.0.0.1", AdapterPort = adapter.Port,
                    TcpListenPort = listenPort, DatabasePath = dbPath
                });

                // The form runs on its own UI thread, as Program starts it: no main form, a message loop.
                MainForm? form = null;
                var created = new ManualResetEventSlim();
                var ui = new Thread(() =>
                {
                    form = new MainForm();
                    created.Set();
                    Application.Run();
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                Assert.True(created.Wait(30000), "MainForm was not created");
                for (int i = 0; i < 100 && !form!.Controls.OfType<Label>().Any(l => l.Text == "Адаптер (online)"); i++)
                    Thread.Sleep(100);
                Assert.False(form!.Visible);

                using (var analyzer = new TcpClient("127.0.0.1", listenPort))
                {
                    var stream = analyzer.GetStream();
                    var framed = Mllp.Frame(ReceiveTests.Sample());
                    stream.Write(framed, 0, framed.Length);
                    stream.ReadTimeout = 10000;
                    Assert.Contains("MSA|AA|MSG000123", Encoding.UTF8.GetString(Mllp.ReadFrame(stream)!));
                }

                Assert.True(adapter.Received.Wait(10000), "the adapter received no ORU^R01");
                Assert.Contains("ORU^R01", adapter.LastMessage);
                Assert.Contains("OBR|1||SPEC-20261213-007", adapter.LastMessage);
                Assert.Contains("OBX|2|NM|WBC||6.52", adapter.LastMessage);

                var repository = new AnalysisResultRepository(new DatabaseManager(dbPath));
                for (int i = 0; i < 100 && repository.GetRecentResults(1, "SPEC-20261213-007").Rows.Count == 0; i++)
                    Thread.Sleep(100);
                Assert.Equal("Отправлено", repository.GetRecentResults(1, "SPEC-20261213-007").Rows[0]["Статус"]);

                // Shut down through the tray menu's "Выход", as a user does.
                var tray = (NotifyIcon)typeof(MainForm).GetField("_notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
                form.Invoke(new Action(() => tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "Выход").PerformClick()));
                Assert.True(ui.Join(30000), "the message loop did not end");

                // OnFormClosing stopped the server, so its port is free again.
                var listener = new TcpListener(IPAddress.Any, listenPort);
                listener.Start();
                listener.Stop();
            }
        }
    }
}
