/*
 * Checks the TCP server and the ORU^R01 parser against the sample HL7 file. Sample reads the
 * file's lines and joins them with carriage returns plus a final one, so the segments end in CR
 * whatever line endings the file has; MainFormTests reuses it.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DymindHematology.Communication;
using DymindHematology.Parsers;
using EasyAnalyzerGateway.Core.Adapters;
using Xunit;

namespace DymindHematology.Tests
{
    public class ReceiveTests
    {
        internal static byte[] Sample() =>
            Encoding.UTF8.GetBytes(string.Join("\r", File.ReadAllLines("sample_oru_r01.hl7")) + "\r");

        [Fact]
        public void FrameSplitAcrossWritesIsOneMessageAndIsAcked()
        {
            int port = FakeAdapter.FreePort();
            int received = 0;
            using (var server = new DymindTcpServer())
            {
                server.MessageReceived += (s, data) => Interlocked.Increment(ref received);
                server.Start(port);
                using (var client = new TcpClient("127.0.0.1", port))
                {
                    var stream = client.GetStream();
                    var framed = Mllp.Frame(Sample());
                    // Writing 40 bytes, pausing 200 ms, then the rest makes the server get the
                    // frame in at least two reads, so it must buffer until the frame end before
                    // raising one message and acknowledging.
                    stream.Write(framed, 0, 40);
                    stream.Flush();
                    Thread.Sleep(200);
                    stream.Write(framed, 40, framed.Length - 40);
                    stream.ReadTimeout = 5000;
                    string ack = Encoding.UTF8.GetString(Mllp.ReadFrame(stream)!);

                    Assert.Contains("ACK^R01", ack);
                    Assert.Contains("MSA|AA|MSG000123", ack);
                }
            }
            // Checked after the server is disposed; a count of 1 shows the split frame was not
            // raised as two messages.
            Assert.Equal(1, received);
        }

        [Fact]
        public void ParserReadsSampleAndRefusesOtherTypes()
        {
            var parser = new DymindOruR01Parser();
            var result = parser.Parse(Mllp.Frame(Sample()))!;

            Assert.Equal("SPEC-20261213-007", result.SpecimenId);
            Assert.Equal(new DateTime(2026, 12, 13, 10, 12, 30), result.AnalysisDateTime);
            Assert.Equal("BLD", result.SampleType);
            Assert.Equal("6.52", result.Results["WBC"]);
            Assert.Equal("238", result.Results["PLT"]);
            Assert.Equal("O", result.Results["Take Mode"]);
            Assert.DoesNotContain("WBC Histogram. Binary", result.Results.Keys);
            // Five entries in all, with the histogram's binary field left out of the results.
            Assert.Equal(5, result.Results.Count);

            // A message whose MSH type is QRY^Q02 gives null instead of a result.
            Assert.Null(parser.Parse(Encoding.UTF8.GetBytes("MSH|^~\\&|Dymind|BC|||20261213||QRY^Q02|1|P|2.3.1\r")));
        }
    }
}
