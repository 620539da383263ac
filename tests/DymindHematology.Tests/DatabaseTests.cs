using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Data;
using EasyAnalyzerGateway.Core.Models;
using Xunit;

namespace DymindHematology.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public async Task StoredResultsReadBackFilteredWithTheirStatus()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "dymind.db");
            using (var database = new DatabaseManager(path))
            {
                database.InitializeDatabase();
                var repository = new AnalysisResultRepository(database);
                Task Save(string specimen, SendResult sent) => repository.SaveAnalysisResultAsync(
                    new AnalysisResult { SpecimenId = specimen, Results = new Dictionary<string, string> { ["HGB"] = "142" } },
                    sent, "DYM-1", "raw " + specimen, "sent " + specimen, sent.RawAck);

                await Save("A", new SendResult { Success = true, Status = AckStatus.Accepted, Message = "ok", RawAck = "MSA|AA|1" });
                await Save("B", new SendResult { Status = AckStatus.Error, Message = "bad", RawAck = "MSA|AE|2" });
                await Save("B", new SendResult { Status = AckStatus.Timeout, Message = "Adapter is offline" });

                var rows = repository.GetRecentResults(10, "B").Rows.Cast<System.Data.DataRow>().ToList();
                Assert.Equal(new[] { "Адаптер недоступен", "Ошибка адаптера" }, rows.Select(r => (string)r["Статус"]));
                Assert.Equal("raw B", rows[0]["raw_hl7"]);
                Assert.Equal(DBNull.Value, rows[0]["raw_ack"]);
                Assert.Equal("HGB=142", rows[0]["Показатели"]);

                var all = repository.GetRecentResults(10, null);
                Assert.Equal(3, all.Rows.Count);
                Assert.Equal("Отправлено", all.Rows[2]["Статус"]);
            }
        }
    }
}
