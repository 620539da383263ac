using System.Collections.Generic;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Configuration;
using EasyAnalyzerGateway.Core.Models;
using Xunit;

namespace DymindHematology.Tests
{
    public class AdapterTests
    {
        private static readonly AnalysisResult Result = new AnalysisResult
        {
            SpecimenId = "S-1",
            Results = new Dictionary<string, string> { ["WBC"] = "6.5" }
        };

        private static RemoteAdapterClient Client(int port) =>
            new RemoteAdapterClient(new AdapterConfiguration { AdapterHost = "127.0.0.1", AdapterPort = port, EquipmentId = "DYM-1" });

        [Fact]
        public async Task AckCodesMapToSendResults()
        {
            using (var adapter = new FakeAdapter(id => $"MSA|AA|{id}"))
            {
                var sent = await Client(adapter.Port).SendResultAsync(Result);
                Assert.True(sent.Success);
                Assert.Equal(AckStatus.Accepted, sent.Status);
                Assert.Equal(adapter.LastMessage!.Split('\r')[0].Split('|')[9], sent.AckControlId);
                Assert.Contains("OBR|1||S-1", adapter.LastMessage);
                Assert.Contains("OBX|1|NM|WBC||6.5", adapter.LastMessage);
            }
            using (var adapter = new FakeAdapter(id => $"MSA|AE|{id}|Unknown analyte"))
            {
                var sent = await Client(adapter.Port).SendResultAsync(Result);
                Assert.False(sent.Success);
                Assert.Equal(AckStatus.Error, sent.Status);
                Assert.Equal("Unknown analyte", sent.Message);
                Assert.Contains("MSA|AE|", sent.RawAck);
            }
        }

        [Fact]
        public async Task UnreachableAdapterAndMissingSpecimenFailWithoutException()
        {
            var offline = await Client(FakeAdapter.FreePort()).SendResultAsync(Result);
            Assert.False(offline.Success);
            Assert.Equal(AckStatus.Timeout, offline.Status);
            Assert.Null(offline.RawAck);

            using (var adapter = new FakeAdapter(id => $"MSA|AA|{id}"))
            {
                var refused = await Client(adapter.Port).SendResultAsync(new AnalysisResult { SpecimenId = "", Results = Result.Results });
                Assert.False(refused.Success);
                Assert.Equal(0, adapter.Connections);
            }
        }

        [Fact]
        public async Task MonitorReportsOnlineWithListenerAndOfflineWithout()
        {
            async Task<bool> Check(int port)
            {
                var status = new TaskCompletionSource<bool>();
                using (var monitor = new AdapterMonitor(new AdapterConfiguration { AdapterHost = "127.0.0.1", AdapterPort = port }, null))
                {
                    monitor.StatusChanged += (s, online) => status.TrySetResult(online);
                    monitor.CheckAvailability();
                    Assert.Same(status.Task, await Task.WhenAny(status.Task, Task.Delay(10000)));
                    Assert.Equal(status.Task.Result, monitor.IsOnline);
                    return status.Task.Result;
                }
            }

            using (var adapter = new FakeAdapter(id => $"MSA|AA|{id}"))
                Assert.True(await Check(adapter.Port));
            Assert.False(await Check(FakeAdapter.FreePort()));
        }
    }
}
