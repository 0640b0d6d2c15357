// Stand-in for the time-stamp authority that GisGmpSign asks, which can't be reached from here.
// It answers RFC 3161 requests (POST application/timestamp-query) on 127.0.0.1 with a token over
// the request's imprint and nonce, signed by a TSA certificate of its own made at start.
// Usage: mono TsaServer.exe [port]   (default 8318; [Config] tsa=http://127.0.0.1:8318/)
using System;
using System.IO;
using System.Net;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;

namespace TsaServer
{
    public class TsaServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly TimeStampResponseGenerator _generator;
        private long _serial;

        public TsaServer(int port)
        {
            SecureRandom random = new SecureRandom();
            RsaKeyPairGenerator keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair key = keys.GenerateKeyPair();
            X509V3CertificateGenerator certificates = new X509V3CertificateGenerator();
            X509Name name = new X509Name("CN=SSLGateNet TSA stand-in");
            certificates.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            certificates.SetIssuerDN(name);
            certificates.SetSubjectDN(name);
            certificates.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certificates.SetNotAfter(DateTime.UtcNow.AddYears(1));
            certificates.SetPublicKey(key.Public);
            certificates.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
            X509Certificate certificate = certificates.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private, random));
            TimeStampTokenGenerator tokens = new TimeStampTokenGenerator(key.Private, certificate, TspAlgorithms.Sha256, "1.2.3.4.1");
            tokens.SetCertificates(Org.BouncyCastle.Utilities.Collections.CollectionUtilities.CreateStore(new[] { certificate }));
            _generator = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                TimeStampRequest request = new TimeStampRequest(body.ToArray());
                TimeStampResponse response = _generator.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref _serial)), DateTime.UtcNow);
                byte[] answer = response.GetEncoded();
                context.Response.ContentType = "application/timestamp-reply";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        public static void Main(string[] args)
        {
            TsaServer server = new TsaServer(args.Length > 0 ? int.Parse(args[0]) : 8318);
            server.Start();
            Console.WriteLine("TSA stand-in listening on 127.0.0.1; Enter stops it");
            Console.ReadLine();
            server.Stop();
        }
    }
}
