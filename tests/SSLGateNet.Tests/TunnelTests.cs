/*
 * Each test starts one-shot servers on background threads: a TLS echo server, and for one test an
 * HTTP CONNECT proxy. It then asks the gateway, with op 1 or 2, for a tunnel to them. Tunnel sends
 * "ping" through the open tunnel and returns what came back. _clientSerial and _proxyRequest are
 * set by the server threads and checked by the test after Tunnel returns.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xunit;

namespace SSLGateNet.Tests
{
    // Ops 1 and 2 against a TLS server and an HTTP CONNECT proxy run in this process on 127.0.0.1.
    public class TunnelTests : Gateway
    {
        /// <summary>
        /// The serial of the client certificate the TLS server received, or null if none was sent.
        /// </summary>
        private string _clientSerial;
        /// <summary>
        /// The proxy's raw request line and headers, up to and including the blank line.
        /// </summary>
        private string _proxyRequest;

        // A TLS server that requires a client certificate and answers each read with "echo:" and what it read.
        private int StartTlsServer(string certificateName)
        {
            X509Certificate2 certificate = LoadCertificate(certificateName);
            return Serve(client =>
            {
                // The callback records the serial and accepts any client certificate. It refuses
                // only when no certificate is presented.
                SslStream tls = new SslStream(client.GetStream(), false, (sender, remote, chain, errors) =>
                {
                    _clientSerial = remote?.GetSerialNumberString();
                    return remote != null;
                });
                // The second argument true makes the server request a client certificate.
                tls.AuthenticateAsServer(certificate, true, SslProtocols.Tls12, false);
                byte[] buffer = new byte[4096];
                int read;
                // Runs until the peer closes. Each chunk read is echoed back with a prefix, so
                // "ping" read at once yields "echo:ping".
                while ((read = tls.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] answer = Encoding.ASCII.GetBytes("echo:" + Encoding.ASCII.GetString(buffer, 0, read));
                    tls.Write(answer, 0, answer.Length);
                }
            });
        }

        // An HTTP CONNECT proxy that wants the user "proxyuser" with the password "proxypass".
        private int StartProxy()
        {
            return Serve(client =>
            {
                NetworkStream stream = client.GetStream();
                StringBuilder request = new StringBuilder();
                // Reads one byte at a time until the CRLF CRLF that ends the headers.
                while (!request.ToString().EndsWith("\r\n\r\n"))
                {
                    request.Append((char) stream.ReadByte());
                }
                _proxyRequest = request.ToString();
                string credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes("proxyuser:proxypass"));
                // The header must match exactly, including the trailing CRLF. Otherwise a 407
                // reply is sent and the connection ends.
                if (!_proxyRequest.Contains("Proxy-Authorization: Basic " + credentials + "\r\n"))
                {
                    byte[] refusal = Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\n\r\n");
                    stream.Write(refusal, 0, refusal.Length);
                    return;
                }
                // Takes the target from the request line. "CONNECT localhost:5555 HTTP/1.1" gives
                // host localhost and port 5555.
                string[] target = _proxyRequest.Split(' ')[1].Split(':');
                NetworkStream server = new TcpClient(target[0], int.Parse(target[1])).GetStream();
                byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                stream.Write(established, 0, established.Length);
                // Server-to-client bytes are copied on a background thread, and client-to-server
                // bytes on this thread, until either side closes.
                new Thread(() => server.CopyTo(stream)) { IsBackground = true }.Start();
                stream.CopyTo(server);
            });
        }

        /// <summary>
        /// Returns the port at once. The thread accepts exactly one client, runs the handler, and
        /// stops the listener, so each server serves a single connection. IOExceptions from a peer
        /// closing the connection are swallowed.
        /// </summary>
        private static int Serve(Action<TcpClient> handle)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        handle(client);
                    }
                    catch (IOException)
                    {
                    }
                }
                listener.Stop();
            }) { IsBackground = true }.Start();
            return ((IPEndPoint) listener.LocalEndpoint).Port;
        }

        private string Tunnel(int operation, string host, int port, int proxyType = 0, int proxyPort = 0, string proxyUser = "", string certificate = null)
        {
            using (Stream stream = Connect())
            {
                stream.WriteByte((byte) operation);
                WriteString(stream, host);
                DataOutputStream output = new DataOutputStream(stream);
                output.WriteInt(port);
                output.WriteInt(proxyType);
                WriteString(stream, "127.0.0.1");
                output.WriteInt(proxyPort);
                WriteString(stream, proxyUser);
                WriteString(stream, "proxypass");
                if (certificate != null)
                {
                    WriteString(stream, certificate);
                }
                string error = ReadError(stream);
                if (error != null)
                {
                    AssertClosed(stream);
                    return error;
                }
                byte[] ping = Encoding.ASCII.GetBytes("ping");
                stream.Write(ping, 0, ping.Length);
                byte[] answer = new byte[64];
                // Makes a single read of up to 64 bytes and returns whatever arrived.
                return Encoding.ASCII.GetString(answer, 0, stream.Read(answer, 0, answer.Length));
            }
        }

        [Fact]
        public void DirectTunnelUsesTheClientCertificateOfTheHost()
        {
            // The [SSLClients] section maps host localhost to the User1 serial, and the server
            // must see that certificate.
            Start("[SSLClients]\nlocalhost=" + User1 + "\n");
            Assert.Equal("echo:ping", Tunnel(2, "localhost", StartTlsServer("gateway")));
            Assert.Equal(User1, _clientSerial);
        }

        [Fact]
        public void TunnelWithTheClientCertificateInTheRequest()
        {
            Start("[SSLClients]\nlocalhost=" + User1 + "\n");
            // Op 1 puts the serial in front of the host and also sends it as the certificate
            // field. The server must see User2, not the User1 mapped in the ini.
            Assert.Equal("echo:ping", Tunnel(1, User2 + ".localhost", StartTlsServer("gateway"), certificate: User2));
            Assert.Equal(User2, _clientSerial);
        }

        [Fact]
        public void TunnelThroughAConnectProxy()
        {
            Start("[SSLClients]\nlocalhost=" + User1 + "\n");
            int server = StartTlsServer("gateway");
            // With proxy type 3 and the proxy's port, the gateway must go through the proxy and
            // send a CONNECT request for the server's host and port.
            Assert.Equal("echo:ping", Tunnel(2, "localhost", server, 3, StartProxy(), "proxyuser"));
            Assert.StartsWith("CONNECT localhost:" + server + " HTTP/1.1\r\n", _proxyRequest);
        }

        [Fact]
        public void FailuresGiveTheErrorReply()
        {
            Start();
            // A port bound and released at once gives a destination that nothing listens on.
            TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            int closedPort = ((IPEndPoint) unused.LocalEndpoint).Port;
            unused.Stop();
            Assert.EndsWith("(0x274D): Невозможно соединиться с удаленным сервером.", Tunnel(2, "127.0.0.1", closedPort));
            // Proxy type 5 is rejected with its own message.
            Assert.Equal("unsupported proxy type: 5", Tunnel(2, "localhost", closedPort, 5));
            // The user "someone" gets a 407 from the proxy. The error quotes the proxy's status
            // line.
            Assert.StartsWith("proxy returned error:\nHTTP/1.1 407", Tunnel(2, "localhost", closedPort, 3, StartProxy(), "someone"));
            // A server using the "untrusted" certificate makes the TLS handshake fail.
            Assert.StartsWith("Authentication failed", Tunnel(2, "localhost", StartTlsServer("untrusted")));
        }
    }
}
