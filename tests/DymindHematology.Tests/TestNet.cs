/*
 * A fake adapter listens on a loopback port the OS picks and, on a background thread, serves one
 * connection at a time: it reads one MLLP frame, keeps it as LastMessage, answers with an ACK
 * whose MSA line the constructor's function builds from the control id, then sets Received.
 * FreePort finds an unused loopback port for the server under test.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EasyAnalyzerGateway.Core.Adapters;

namespace DymindHematology.Tests
{
    /// <summary>Loopback ports and a fake adapter "ЕНОТ" that answers each message with a given MSA.</summary>
    internal sealed class FakeAdapter : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick the port; Port reads the chosen one back from the bound
        /// endpoint.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Func<string, string> _msa;
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        /// <summary>
        /// Counted with Interlocked, including connections that send no frame.
        /// </summary>
        public int Connections;
        public string? LastMessage;
        public readonly ManualResetEventSlim Received = new ManualResetEventSlim();

        /// <param name="msa">The MSA segment to answer, from the received control id.</param>
        public FakeAdapter(Func<string, string> msa)
        {
            _msa = msa;
            _listener.Start();
            new Thread(() =>
            {
                // Dispose stops the listener, so AcceptTcpClient throws SocketException or
                // ObjectDisposedException and the thread ends.
                try
                {
                    while (true)
                    {
                        using (var client = _listener.AcceptTcpClient())
                        {
                            Interlocked.Increment(ref Connections);
                            var frame = Mllp.ReadFrame(client.GetStream());
                            if (frame == null)
                                continue; // a bare connect, as the monitor makes
                            LastMessage = Encoding.UTF8.GetString(frame);
                            // The control id is field index 9 of the first segment after splitting
                            // on '|'; in the ACK header built below, index 9 is "A1".
                            string controlId = LastMessage.Split('\r')[0].Split('|')[9];
                            var ack = Mllp.Frame(Encoding.UTF8.GetBytes($"MSH|^~\\&|ENOT||DYMIND||20261213||ACK|A1|P|2.3.1\r{_msa(controlId)}\r"));
                            client.GetStream().Write(ack, 0, ack.Length);
                            // Set only after the reply is written, so a waiter that wakes finds
                            // LastMessage filled.
                            Received.Set();
                        }
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The listener is stopped before returning, leaving the port free for the caller to bind.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() => _listener.Stop();
    }
}
