/*
 * Serves one accepted client connection on its own thread. The constructor can wrap the socket in
 * server-side TLS with a certificate from the machine store. The worker thread checks an optional
 * token and reads an operation byte. It then either relays bytes both ways between the client and
 * an outbound TLS connection (direct or through an HTTP CONNECT proxy), or runs one Crypto.Process
 * call and returns its result. Both kinds of reply start with byte 1 and a 4-byte error length,
 * where 0 means success. The connection fields are shared between the worker and relay threads;
 * Close nulls them under a lock, and catch blocks treat a null _client as a shutdown already under
 * way.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace SSLGateNet
{
    internal class Handler
    {
        /// <summary>
        /// This limit applies to every length-prefixed string and to the crypto parameter.
        /// </summary>
        private const int MaxStringLength = 1024;
        /// <summary>
        /// Crypto payloads up to 1 MiB are kept in memory; larger ones are spooled to a temporary
        /// file.
        /// </summary>
        private const int MaxInMemorySize = 1024*1024;

        /// <summary>
        /// These fields are volatile because the relay thread and Close on another thread read and
        /// null them.
        /// </summary>
        private volatile TcpClient _client;
        private volatile Stream _stream;

        private volatile TcpClient _sslClient;
        private volatile SslStream _sslStream;

        /// <summary>
        /// Held by Close so that the two relay threads cannot close the same client twice at the
        /// same time.
        /// </summary>
        private readonly object _lockEof = new object();

        /// <summary>
        /// The TLS handshake runs here, on the caller's thread, before Start. If no valid
        /// certificate matches the configured serial number, the constructor throws and the caller
        /// must close the client. The serial number has its spaces removed, and the Find call with
        /// validOnly true returns only certificates that pass validation; the first match is used.
        /// </summary>
        public Handler(TcpClient client)
        {
            _client = client;
            string certificate = (Config.GetSetting("Config", "certificate"))?.Replace(" ", "");
            if (certificate != null)
            {
                X509Store store = new X509Store("MY", StoreLocation.LocalMachine);
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection cert = store.Certificates.Find(X509FindType.FindBySerialNumber, certificate, true);
                if (cert.Count == 0)
                {
                    throw new Exception("can't find certifiacte: " + certificate);
                }
                // With leaveInnerStreamOpen set to false, closing the SslStream also closes the
                // network stream.
                _stream = new SslStream(client.GetStream(), false);
                ((SslStream)_stream).AuthenticateAsServer(cert[0], false, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
            }
            else
            {
                _stream = client.GetStream();
            }
        }

        public void Start()
        {
            // Each connection gets a dedicated thread, with the handler passed as the thread
            // state.
            new Thread(ThreadProc).Start(this);
        }

        private static void ThreadProc(object data)
        {
            Handler handler = (Handler) data;
            try
            {
                DataInputStream input = new DataInputStream(handler._stream);
                CheckToken(input);
                int operation = input.ReadByte();
                // Adding 100 to an operation code asks for 8-byte lengths; for example 103 becomes
                // operation 3 with longTypes true. Only ProcessCrypto uses the flag, so 101 and
                // 102 act like 1 and 2.
                bool longTypes = operation > 100;
                if (longTypes)
                {
                    operation -= 100;
                }
                switch (operation)
                {
                    case 1:
                    case 2:
                        ProcessSsl(handler, input, operation);
                        break;
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                    case 8:
                    case 9:
                    case 10:
                    case 11:
                    case 12:
                    case 13:
                    case 14:
                    case 15:
                    case 17:
                        ProcessCrypto(handler, input, operation, longTypes);
                        break;
                    case 22:
                        throw new Exception("SSLGate is not configured to use secure connection");
                    default:
                        throw new Exception("unknown operation: " + operation);
                }
            }
            catch (Exception e)
            {
                // A null _client means Close has already run, for example from the relay thread,
                // so this exception comes from that shutdown and is not logged.
                if (handler._client == null) return;
                Utils.WriteToEventLog("ThreadProc: " + e);
                handler.Close();
            }
        }

        private static void CheckToken(DataInputStream inputStream)
        {
            // When no token is configured, the function returns before reading anything, so the
            // client must not send the key and value strings.
            string token = Config.GetSetting("Config", "token")?.ToUpper();
            if (string.IsNullOrEmpty(token)) return;
            string key = ReadString(inputStream);
            string value = ReadString(inputStream);
            SHA256 h = SHA256.Create();
            // BitConverter.ToString gives dashed uppercase hex, such as "AB-01" for bytes 0xAB
            // 0x01. With the dashes removed this is "AB01", which is compared against the
            // uppercased token.
            if (!token.Equals(BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(key + ":" + value))).Replace("-", "")))
            {
                throw new Exception("operation not authorized");
            }
        }

        private static void ProcessSsl(Handler handler, DataInputStream inputStream, int operation)
        {
            // The fields must arrive in this order; operation 1 adds a client certificate serial
            // number after the proxy password.
            string server = ReadString(inputStream);
            int port = inputStream.ReadInt();
            int proxyType = inputStream.ReadInt();
            string proxyHost = ReadString(inputStream);
            int proxyPort = inputStream.ReadInt();
            string proxyUser = ReadString(inputStream);
            string proxyPass = ReadString(inputStream);
            string certNumber = null;
            if (operation == 1)
            {
                certNumber = ReadString(inputStream)?.Replace(" ", "").ToUpper();
                // Every occurrence of the serial number followed by a dot is removed from the
                // host; for example "0A1B.host.example" with serial "0A1B" connects to
                // "host.example". Replace is case-sensitive, so only the uppercased form is
                // removed.
                server = server.Replace(certNumber + ".", "");
            }
            string errorString = null;
            try
            {
                CreateSslConnection(handler, server, port, proxyType, proxyHost, proxyPort, proxyUser, proxyPass, certNumber);
            }
            catch (Exception e)
            {
                Utils.WriteToEventLog("CreateSSLConnection: " + e);
                errorString = e.Message;
                // The socket error code can be on the exception itself or on its inner exception.
                // When one is found, its hex code and any description are appended to the message
                // sent to the client.
                Win32Exception we = e as Win32Exception ?? e.InnerException as Win32Exception;
                if (we != null)
                {
                    errorString += " (0x" + we.ErrorCode.ToString("X") + "): " + GetErrorDescription(we.ErrorCode, proxyType);
                }
            }
            DataOutputStream output = new DataOutputStream(handler._stream);
            // The status byte is written in both outcomes. On success it is followed by a zero
            // length; on failure, by the error length and text.
            output.WriteByte(1);
            if (errorString == null)
            {
                output.WriteInt(0);
                // The new thread copies from the remote server to the client while this thread
                // copies from the client to the remote server. A zero-byte read on either side
                // closes both connections.
                new Thread(ThreadProcSsl).Start(handler);
                while (true)
                {
                    byte[] buf = new byte[4096];
                    int numRead = handler._stream.Read(buf, 0, buf.Length);
                    if (numRead == 0)
                    {
                        handler.Close();
                        break;
                    }
                    handler._sslStream.Write(buf, 0, numRead);
                }
            }
            else
            {
                // Error text is sent as windows-1251 bytes with a 4-byte length prefix, and the
                // connection is then closed.
                byte[] bytes = Encoding.GetEncoding("windows-1251").GetBytes(errorString);
                output.WriteInt(bytes.Length);
                output.Write(bytes);
                handler.Close();
            }
        }

        private static string ReadString(DataInputStream inputStream)
        {
            // The length is a 4-byte big-endian count of ASCII bytes and may not exceed
            // MaxStringLength; a length of 0 yields an empty string.
            int length = inputStream.ReadInt();
            if (length > MaxStringLength)
            {
                throw new Exception("string is too long: " + length);
            }
            byte[] buf = new byte[length];
            inputStream.ReadFully(buf);
            return Encoding.ASCII.GetString(buf);
        }

        private static void ThreadProcSsl(object data)
        {
            Handler handler = (Handler) data;
            long lastRecvTime = 0;
            try
            {
                while (true)
                {
                    byte[] buf = new byte[4096];
                    // The time is recorded in milliseconds just before each blocking read, so
                    // after a failure it shows how long that read waited.
                    lastRecvTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                    int numRead = handler._sslStream.Read(buf, 0, buf.Length);
                    if (numRead == 0)
                    {
                        handler.Close();
                        break;
                    }
                    handler._stream.Write(buf, 0, numRead);
                }
            }
            catch (Exception e)
            {
                // If _client is already null, Close ran elsewhere and the exception is expected,
                // so nothing is logged.
                if (handler._client != null)
                {
                    bool consoleOnly = false;
                    Win32Exception we = e as Win32Exception ?? e.InnerException as Win32Exception;
                    if (we?.ErrorCode == (int) SocketError.ConnectionReset)
                    {
                        long recvTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                        if (lastRecvTime != 0)
                        {
                            // A connection reset after a read that waited more than 60 whole
                            // seconds is logged only to the console. For example, a read started
                            // at 1,000,000 ms and a reset at 1,075,000 ms give 75 seconds, so the
                            // event log is skipped; 60,900 ms rounds down to 60 and is still
                            // logged.
                            long second = (recvTime - lastRecvTime) / 1000;
                            if (second > 60)
                            {
                                consoleOnly = true;
                            }
                        }
                    }
                    Utils.WriteToEventLog("ThreadProcSSL: " + e, consoleOnly: consoleOnly);
                    handler.Close();
                }
            }
        }

        private static void CreateSslConnection(Handler handler, string connectHost, int connectPort, int proxyType, string proxyHost, int proxyPort, string proxyUser, string proxyPass, string certNumber)
        {
            handler._sslClient = ConnectThroughProxy(connectHost, connectPort, proxyType, proxyHost, proxyPort, proxyUser, proxyPass);
            // The TLS stream is set on the handler before authentication, so the relay code can
            // use it only after this method returns without throwing.
            handler._sslStream = new SslStream(handler._sslClient.GetStream(), false, CertificateValidationCallback);

            if (certNumber == null)
            {
                // Operation 2 passes no serial number, so one is looked up under the SSLClients
                // section by host name. A missing or empty value means no client certificate is
                // offered.
                certNumber = (Config.GetSetting("SSLClients", connectHost))?.Replace(" ", "");
            }

            X509Store store = new X509Store("MY", StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection clientCertificates = string.IsNullOrEmpty(certNumber) ? new X509Certificate2Collection() : store.Certificates.Find(X509FindType.FindBySerialNumber, certNumber, true);
                // connectHost is the name the server certificate is checked against during
                // authentication.
                handler._sslStream.AuthenticateAsClient(connectHost, clientCertificates, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
            }
            finally
            {
                // Closing the store happens whether or not authentication succeeded. A failure to
                // close it is logged and shuts the handler down.
                try
                {
                    store.Close();
                }
                catch (Exception e)
                {
                    Utils.WriteToEventLog("CreateSSLConnection store.Close(): " + e);
                    handler.Close();
                }
            }
        }

        private static bool CertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // The server certificate is accepted only when there are no chain, name or
            // availability errors.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private static TcpClient ConnectThroughProxy(string connectHost, int connectPort, int proxyType, string proxyHost, int proxyPort, string proxyUser, string proxyPass)
        {
            // Proxy type 0 connects directly and type 3 uses an HTTP CONNECT proxy; any other
            // value throws.
            if (proxyType == 0)
            {
                return new TcpClient(connectHost, connectPort);
            }
            if (proxyType == 3)
            {
                // http proxy
                TcpClient proxyClient;
                string responseLine;
                try
                {
                    proxyClient = new TcpClient(proxyHost, proxyPort);
                    NetworkStream proxyStream = proxyClient.GetStream();
                    string request =
                        "CONNECT " + connectHost + ":" + connectPort + " HTTP/1.1\r\n" +
                        "Host: " + connectHost + ":" + connectPort + "\r\n";
                    if (!string.IsNullOrEmpty(proxyUser))
                    {
                        string userPass = proxyUser + ":" + proxyPass;
                        userPass = Convert.ToBase64String(Encoding.ASCII.GetBytes(userPass));
                        request += "Proxy-Authorization: Basic " + userPass + "\r\n";
                        // When a user name is given, the same Basic credentials are sent in both
                        // headers.
                        request += "Authorization: Basic " + userPass + "\r\n";
                    }
                    request += "\r\n";
                    byte[] requestData = Encoding.ASCII.GetBytes(request);
                    proxyStream.Write(requestData, 0, requestData.Length);

                    StringBuilder response = new StringBuilder();
                    byte[] buf = new byte[4096];
                    int bytesRead = 0;
                    int crlfState = 0;
                    // The response is read one byte at a time so that reading stops exactly at the
                    // blank line ending the headers, leaving any tunnel bytes unread. crlfState
                    // counts the run of CR LF CR LF; for "\r\n\r\n" it goes 1, 2, 3, 4, and any
                    // other byte resets it to 0.
                    while (crlfState < 4)
                    {
                        int read = proxyStream.ReadByte();
                        if (read == -1)
                        {
                            response.Append(Encoding.ASCII.GetString(buf, 0, bytesRead));
                            throw new Exception("connection closed by proxy:\n" + response);
                        }
                        buf[bytesRead++] = (byte) read;
                        if ((crlfState == 0 && read == 13) ||
                            (crlfState == 1 && read == 10) ||
                            (crlfState == 2 && read == 13) ||
                            (crlfState == 3 && read == 10))
                        {
                            crlfState++;
                        }
                        else if (crlfState > 0)
                        {
                            crlfState = 0;
                        }
                        // The 4096-byte buffer is flushed into the StringBuilder when it fills, so
                        // headers of any length are collected.
                        if (bytesRead == buf.Length || crlfState == 4)
                        {
                            response.Append(Encoding.ASCII.GetString(buf, 0, bytesRead));
                            bytesRead = 0;
                        }
                    }
                    responseLine = response.ToString();
                }
                catch (Exception e)
                {
                    // Any failure while connecting or reading is rethrown with a "failed to
                    // connect to proxy" prefix, keeping the original as the inner exception.
                    throw new Exception("failed to connect to proxy: " + e.Message, e);
                }
                // Only the status line is checked: any response other than a 200 under HTTP/1.0 or
                // 1.1 is treated as an error.
                if (!responseLine.StartsWith("HTTP/1.0 200") &&
                    !responseLine.StartsWith("HTTP/1.1 200"))
                {
                    throw new Exception("proxy returned error:\n" + responseLine);
                }
                // After a 200 response the proxy connection carries the tunnel, so it is used as
                // if it connected to the target directly.
                return proxyClient;
            }
            throw new Exception("unsupported proxy type: " + proxyType);
        }

        private void Close()
        {
            // Close is idempotent: each client is closed once and then set to null, so later calls
            // and concurrent callers do nothing further. The outbound connection is closed before
            // the client connection.
            lock (_lockEof)
            {
                if (_sslClient != null)
                {
                    try
                    {
                        _sslClient.Close();
                    }
                    catch (Exception e)
                    {
                        Utils.WriteToEventLog("Close sslClient: " + e);
                    }
                    _sslClient = null;
                }
                if (_client != null)
                {
                    try
                    {
                        _client.Close();
                    }
                    catch (Exception e)
                    {
                        Utils.WriteToEventLog("Close client: " + e);
                    }
                    _client = null;
                }
            }
        }

        private static void ProcessCrypto(Handler handler, DataInputStream input, int operation, bool longTypes)
        {
            // The parameter and data lengths are 8 bytes when longTypes is set and 4 bytes
            // otherwise.
            long parameterLength = longTypes ? input.ReadLong() : input.ReadInt();
            if (parameterLength > MaxStringLength)
            {
                throw new Exception("string is too long: " + parameterLength);
            }
            byte[] parameterBytes = new byte[parameterLength];
            input.ReadFully(parameterBytes);
            string parameter = Encoding.ASCII.GetString(parameterBytes);

            long dataLength = longTypes ? input.ReadLong() : input.ReadInt();
            MemoryOrFile moDataIn;
            // For example, a dataLength of 3,000,000 is above 1,048,576, so the data goes to a
            // temporary file in 8192-byte chunks.
            bool inMemory = dataLength <= MaxInMemorySize;
            if (!inMemory)
            {
                string fileNameIn = Path.GetTempFileName();
                Stream fsIn = new FileStream(fileNameIn, FileMode.Create);
                byte[] buf = new byte[8192];
                long dataRemains = dataLength;
                int read;
                // The loop stops once dataRemains reaches zero or below. Because input.Read throws
                // at end of stream instead of returning 0, a short upload ends in an exception.
                while (dataRemains > 0 && (read = input.Read(buf, 0, buf.Length)) > 0)
                {
                    fsIn.Write(buf, 0, read);
                    dataRemains -= read;
                }
                fsIn.Close();
                moDataIn = new MemoryOrFile(fileNameIn);
            }
            else
            {
                byte[] dataIn = new byte[dataLength];
                input.ReadFully(dataIn);
                moDataIn = new MemoryOrFile(dataIn);
            }

            string error = null;
            MemoryOrFile output = null;
            try
            {
                output = Crypto.Process(operation, moDataIn, parameter, longTypes);
            }
            catch (Exception e)
            {
                Utils.WriteToEventLog("ProcessCryptoInternal: " + e);
                error = e.Message;
            }

            DataOutputStream outputStream = new DataOutputStream(handler._stream);
            // The reply follows the same layout as ProcessSsl: byte 1, then an error length and
            // text, or 0 followed by the result.
            outputStream.WriteByte(1);
            if (error != null)
            {
                byte[] bytes = Encoding.GetEncoding("windows-1251").GetBytes(error);
                outputStream.WriteInt(bytes.Length);
                outputStream.Write(bytes);
            }
            else
            {
                outputStream.WriteInt(0);
                if (longTypes)
                {
                    outputStream.WriteLong(output.Length());
                }
                else
                {
                    // Without longTypes the result length is cast to a 4-byte int.
                    outputStream.WriteInt((int) output.Length());
                }
                using (Stream stream = output.GetStream())
                {
                    byte[] buf = new byte[8192];
                    while (true)
                    {
                        int n = stream.Read(buf, 0, buf.Length);
                        if (n == 0)
                        {
                            break;
                        }
                        outputStream.Write(buf, 0, n);
                    }
                }
            }
            // Temporary files for input and output are removed before the connection is closed;
            // for in-memory data Delete does nothing.
            moDataIn.Delete();
            output?.Delete();
            handler.Close();
        }

        private static string GetErrorDescription(int errorCode, int proxyType)
        {
            // Only a refused connection gets extra text, worded differently depending on whether a
            // proxy was used; every other code gets an empty string.
            if (errorCode == (int) SocketError.ConnectionRefused)
            {
                if (proxyType == 0)
                {
                    return "Невозможно соединиться с удаленным сервером.";
                }
                return "Невозможно соединиться с удаленным сервером, проверьте настройки прокси сервера.";
            }
            return "";
        }
    }
}
