// Stand-in for the time-stamp client of the XAdES classes (namespace Microsoft.Xades.Test),
// which no registry serves. RFC 3161 requests and responses through BouncyCastle's
// Org.BouncyCastle.Tsp, sent over HTTP.
using System.Collections;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;

namespace Microsoft.Xades.Test
{
    public enum KnownTsaResponsePkiStatus
    {
        granted = 0,
        grantedWithMods = 1,
        rejection = 2,
        waiting = 3,
        revocationWarning = 4,
        revocationNotification = 5
    }

    public class HttpTsaClient
    {
        private TimeStampRequest _request;
        private byte[] _response;

        public bool RequestTsaCertificate { get; set; }

        public byte[] TsaTimeStamp { get; private set; }

        public byte[] ComputeHashValueOfElementList(XmlElement signatureXmlElement, ArrayList elementIdsToDigest, ref ArrayList elementIdValues)
        {
            XmlNamespaceManager namespaces = new XmlNamespaceManager(signatureXmlElement.OwnerDocument.NameTable);
            namespaces.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            MemoryStream canonical = new MemoryStream();
            foreach (string name in elementIdsToDigest)
            {
                XmlElement element = signatureXmlElement.SelectSingleNode(".//" + name, namespaces) as XmlElement
                                     ?? throw new CryptographicException("element not found in the signature: " + name);
                elementIdValues.Add(element.GetAttribute("Id"));
                XmlDocument document = new XmlDocument { PreserveWhitespace = true };
                document.AppendChild(document.ImportNode(element, true));
                XmlDsigC14NTransform transform = new XmlDsigC14NTransform();
                transform.LoadInput(document);
                ((Stream) transform.GetOutput(typeof(Stream))).CopyTo(canonical);
            }
            using (SHA256 sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(canonical.ToArray());
            }
        }

        public void SendTsaWebRequest(string tsaUri, byte[] hash)
        {
            TimeStampRequestGenerator generator = new TimeStampRequestGenerator();
            generator.SetCertReq(RequestTsaCertificate);
            _request = generator.Generate(TspAlgorithms.Sha256, hash, BigInteger.ValueOf(new System.Random().Next()));
            byte[] body = _request.GetEncoded();
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(tsaUri);
            request.Method = "POST";
            request.ContentType = "application/timestamp-query";
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (MemoryStream buffer = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(buffer);
                _response = buffer.ToArray();
            }
        }

        public KnownTsaResponsePkiStatus ParseTsaResponse()
        {
            TimeStampResponse response = new TimeStampResponse(_response);
            KnownTsaResponsePkiStatus status = (KnownTsaResponsePkiStatus) response.Status;
            if (status == KnownTsaResponsePkiStatus.granted || status == KnownTsaResponsePkiStatus.grantedWithMods)
            {
                response.Validate(_request);
                TsaTimeStamp = response.TimeStampToken.GetEncoded();
            }
            return status;
        }
    }
}
