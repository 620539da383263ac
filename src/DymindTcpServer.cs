using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EasyAnalyzerGateway.Core.Adapters;

namespace DymindHematology.Communication
{
    /// <summary>
    /// The analyzer connects here as a TCP client and sends MLLP-framed HL7; each message is
    /// raised once and answered with an ACK^R01.
    /// </summary>
    public class DymindTcpServer : IDisposable
    {
        private TcpListener? _listener;
        private volatile bool _running;
        private readonly object _clientsLock = new object();
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        public event EventHandler<byte[]>? MessageReceived;
        public event EventHandler<string>? ErrorOccurred;
        public event EventHandler? ConnectionAccepted;
        public event EventHandler? ConnectionClosed;

        public bool IsRunning => _running;

        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            _running = true;
            new Thread(AcceptLoop) { IsBackground = true, Name = "Dymind TCP accept" }.Start(_listener);
        }

        public void Stop()
        {
            _running = false;
            _listener?.Stop();
            lock (_clientsLock)
            {
                // Closing the sockets ends the blocked reads of the client threads.
                foreach (var client in _clients)
                    client.Close();
                _clients.Clear();
            }
        }

        private void AcceptLoop(object? state)
        {
            var listener = (TcpListener)state!;
            while (_running)
            {
                try
                {
                    var client = listener.AcceptTcpClient();
                    lock (_clientsLock)
                        _clients.Add(client);
                    new Thread(HandleClient) { IsBackground = true, Name = "Dymind TCP client" }.Start(client);
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    if (_running)
                        ErrorOccurred?.Invoke(this, $"Ошибка приёма подключения: {ex.Message}");
                    return;
                }
            }
        }

        private void HandleClient(object? state)
        {
            var client = (TcpClient)state!;
            ConnectionAccepted?.Invoke(this, EventArgs.Empty);
            try
            {
                var stream = client.GetStream();
                byte[]? message;
                while ((message = Mllp.ReadFrame(stream)) != null)
                {
                    MessageReceived?.Invoke(this, message);
                    byte[] ack = Mllp.Frame(BuildAck(message));
                    stream.Write(ack, 0, ack.Length);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
            {
                // The analyzer hung up or Stop closed the socket: neither is an error to report.
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, $"Ошибка обработки данных анализатора: {ex.Message}");
            }
            finally
            {
                lock (_clientsLock)
                    _clients.Remove(client);
                client.Close();
                ConnectionClosed?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>ACK^R01 with MSA|AA and the MSH-10 control id of the received message.</summary>
        private static byte[] BuildAck(byte[] message)
        {
            string firstSegment = Encoding.UTF8.GetString(message).Split('\r', '\n')[0];
            var msh = firstSegment.Split('|');
            string Field(int index) => index < msh.Length ? msh[index] : "";
            string ack = $"MSH|^~\\&|{Field(4)}|{Field(5)}|{Field(2)}|{Field(3)}|{DateTime.Now:yyyyMMddHHmmss}||ACK^R01|{Guid.NewGuid().ToString("N").Substring(0, 20)}|P|{Field(11)}\r" +
                         $"MSA|AA|{Field(9)}\r";
            return Encoding.UTF8.GetBytes(ack);
        }

        public void Dispose() => Stop();
    }
}
