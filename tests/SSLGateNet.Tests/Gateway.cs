/*
 * Test base class that writes an SSLGateNet.ini naming a free loopback port and extra settings,
 * then starts a Listener in this process and talks to it over TCP. Start runs Configure before it
 * constructs the Listener, so the ini file is in place first. Requests are an opcode byte and
 * length-prefixed fields. Crypto sends the request, ReadReply and ReadError parse the reply, and
 * AssertClosed then waits for the gateway to drop the connection. Every test class rewrites the
 * same ini file in BaseDir, which is why the assembly turns off parallel test runs.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SSLGateNet.Tests
{
    // Starts the gateway's own Listener on a free port with the given settings and speaks its wire format.
    public abstract class Gateway : IDisposable
    {
        public const string User1 = "5A000011";
        public const string User2 = "5A000012";
        public const string GatewayCertificate = "5A000013";
        public const string TestCa = "5A000001";
        public const string Untrusted = "5A000099";

        /// <summary>
        /// The ini file is written here, and ProgramTests uses this folder as the working directory
        /// of the processes it starts.
        /// </summary>
        public static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        public const string CertDir = "/usr/share/.mono/sslgatenet-test-certs";

        /// <summary>
        /// Stays null until Start runs. ProgramTests only calls Configure, so Dispose must allow
        /// null.
        /// </summary>
        private Listener _listener;

        /// <summary>
        /// Set by Start, or directly by tests that call Configure without an in-process Listener.
        /// Connect dials this port.
        /// </summary>
        protected int Port { get; set; }

        protected void Start(string settings = "")
        {
            Port = Configure(settings);
            _listener = new Listener();
        }

        public static int Configure(string settings)
        {
            // Binding to port 0 lets the OS pick a free port. The port is read back and released
            // so that the gateway can bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint) free.LocalEndpoint).Port;
            free.Stop();
            // Overwrites the file each time. The settings text follows verbatim, so it can add
            // keys to [Config] or open new sections. For example, port 51234 with "tsa=x\n" gives
            // "[Config]\nport=51234\ntsa=x\n".
            File.WriteAllText(Path.Combine(BaseDir, "SSLGateNet.ini"), "[Config]\nport=" + port + "\n" + settings);
            return port;
        }

        public static X509Certificate2 LoadCertificate(string name)
        {
            // Reads CertDir/<name>.pfx with the password "test".
            return new X509Certificate2(Path.Combine(CertDir, name + ".pfx"), "test");
        }

        public void Dispose()
        {
            _listener?.Stop();
        }

        protected Stream Connect()
        {
            // Opens a new TCP connection on each call. The caller owns the returned stream.
            return new TcpClient("127.0.0.1", Port).GetStream();
        }

        /// <summary>
        /// Writes an Int length followed by the ASCII bytes. Every string field in a request
        /// (param, host, user, password, serial) uses this shape.
        /// </summary>
        protected static void WriteString(Stream stream, string value)
        {
            DataOutputStream output = new DataOutputStream(stream);
            output.WriteInt(value.Length);
            output.Write(Encoding.ASCII.GetBytes(value));
        }

        // Sends a crypto request (ops 3-15, 17) and returns the error text, or null and the result.
        protected string Crypto(int operation, string param, byte[] data, out byte[] result, bool longTypes = false, Stream stream = null)
        {
            stream = stream ?? Connect();
            DataOutputStream output = new DataOutputStream(stream);
            // In the long form the opcode is raised by 100, so op 13 is sent as 113. Both lengths
            // are then written as Long, and the reply length is read as Long too.
            output.WriteByte((byte) (longTypes ? operation + 100 : operation));
            if (longTypes)
            {
                output.WriteLong(param.Length);
                output.Write(Encoding.ASCII.GetBytes(param));
                output.WriteLong(data.Length);
            }
            else
            {
                // The short form uses WriteString, which wraps the same stream in its own
                // DataOutputStream.
                WriteString(stream, param);
                output.WriteInt(data.Length);
            }
            output.Write(data);
            string error = ReadReply(stream, out result, longTypes);
            // the gateway closes the connection once it has let go of its temporary files, which the next call may reuse
            AssertClosed(stream);
            return error;
        }

        protected static string ReadReply(Stream stream, out byte[] result, bool longTypes = false)
        {
            // Stays null when the gateway answers with an error.
            result = null;
            string error = ReadError(stream);
            if (error == null)
            {
                DataInputStream input = new DataInputStream(stream);
                // The result is sized from a Long or Int prefix that matches the request form,
                // then ReadFully fills it.
                result = new byte[longTypes ? input.ReadLong() : input.ReadInt()];
                input.ReadFully(result);
            }
            return error;
        }

        // Reads byte 1 and the error length: null for 0, else the error text.
        protected static string ReadError(Stream stream)
        {
            DataInputStream input = new DataInputStream(stream);
            // Error replies and success replies both begin with this byte.
            Assert.Equal(1, input.ReadByte());
            byte[] error = new byte[input.ReadInt()];
            input.ReadFully(error);
            // Error text is decoded as windows-1251, so tests can match the gateway's Cyrillic
            // messages.
            return error.Length == 0 ? null : Encoding.GetEncoding("windows-1251").GetString(error);
        }

        protected string CryptoText(int operation, string param, string data)
        {
            // Data goes in as UTF-8 and the result comes back as UTF-8. Any gateway error fails
            // the test here.
            string error = Crypto(operation, param, Encoding.UTF8.GetBytes(data), out byte[] result);
            Assert.Null(error);
            return Encoding.UTF8.GetString(result);
        }

        // The gateway has closed the connection, gracefully or by a reset, within 5 s (a timeout is WouldBlock on Mono).
        protected static void AssertClosed(Stream stream)
        {
            // Bounds the wait for the close at 5 s.
            stream.ReadTimeout = 5000;
            try
            {
                // A graceful close makes Read return 0. A reset raises an IOException, which the
                // filter below swallows. An IOException that wraps TimedOut or WouldBlock is not
                // caught, so a timeout fails the test.
                Assert.Equal(0, stream.Read(new byte[1], 0, 1));
            }
            catch (IOException e) when (!(e.InnerException is SocketException s && (s.SocketErrorCode == SocketError.TimedOut || s.SocketErrorCode == SocketError.WouldBlock)))
            {
            }
        }
    }
}
