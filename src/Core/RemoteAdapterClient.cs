using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Configuration;
using EasyAnalyzerGateway.Core.Models;

namespace EasyAnalyzerGateway.Core.Adapters
{
    public interface IRemoteAdapterClient
    {
        Task<SendResult> SendResultAsync(AnalysisResult result);
    }

    /// <summary>Sends results to the adapter "ЕНОТ" as ORU^R01 over MLLP and reads its ACK.</summary>
    public class RemoteAdapterClient : IRemoteAdapterClient
    {
        private const int ConnectTimeoutMs = 5000;
        private const int AckTimeoutMs = 10000;
        private readonly AdapterConfiguration _config;

        public RemoteAdapterClient(AdapterConfiguration config)
        {
            _config = config;
        }

        public async Task<SendResult> SendResultAsync(AnalysisResult result)
        {
            // The adapter rejects such messages anyway, so no connection is made for them.
            if (string.IsNullOrWhiteSpace(result.SpecimenId))
                return new SendResult { Status = AckStatus.Rejected, Message = "Specimen ID is missing" };
            if (result.Results.Count == 0)
                return new SendResult { Status = AckStatus.Rejected, Message = "No results to send" };

            byte[] message = Hl7MessageBuilder.BuildHl7Message(result, result.SpecimenId, _config.EquipmentId,
                null, null, _config.SendingApplication);
            using (var client = new TcpClient())
            {
                try
                {
                    var connect = client.ConnectAsync(_config.AdapterHost, _config.AdapterPort);
                    if (await Task.WhenAny(connect, Task.Delay(ConnectTimeoutMs)) != connect)
                        return new SendResult { Status = AckStatus.Timeout, Message = $"Connection to {_config.AdapterHost}:{_config.AdapterPort} timed out" };
                    await connect;
                    var stream = client.GetStream();
                    byte[] framed = Mllp.Frame(message);
                    await stream.WriteAsync(framed, 0, framed.Length);
                    stream.ReadTimeout = AckTimeoutMs;
                    byte[]? ack = await Task.Run(() => Mllp.ReadFrame(stream));
                    if (ack == null)
                        return new SendResult { Status = AckStatus.Timeout, Message = "Connection closed without ACK" };
                    return ParseAck(Encoding.UTF8.GetString(ack));
                }
                catch (Exception ex) when (ex is SocketException || ex is IOException || ex is ObjectDisposedException)
                {
                    // A refused connection and an ACK that does not come in time (ReadTimeout) both
                    // mean the adapter could not answer.
                    return new SendResult { Status = AckStatus.Timeout, Message = $"Adapter unreachable or no ACK in time: {ex.Message}" };
                }
            }
        }

        private static SendResult ParseAck(string rawAck)
        {
            var msa = rawAck.Split('\r', '\n').FirstOrDefault(s => s.StartsWith("MSA|"))?.Split('|');
            if (msa == null || msa.Length < 2)
                return new SendResult { Status = AckStatus.Error, Message = "Unreadable ACK (no MSA)", RawAck = rawAck };
            var status = msa[1] switch
            {
                "AA" => AckStatus.Accepted,
                "CA" => AckStatus.Accepted,
                "AR" => AckStatus.Rejected,
                "CR" => AckStatus.Rejected,
                _ => AckStatus.Error
            };
            string text = msa.Length > 3 && msa[3].Length > 0 ? msa[3] : $"ACK {msa[1]}";
            return new SendResult
            {
                Success = status == AckStatus.Accepted,
                Status = status,
                Message = text,
                RawAck = rawAck,
                AckControlId = msa.Length > 2 ? msa[2] : null
            };
        }
    }
}
