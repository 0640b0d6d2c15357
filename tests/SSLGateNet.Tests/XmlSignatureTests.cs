/*
 * Tests the XML signing operations: op 11 signs a SOAP envelope, op 12 verifies one, op 17 signs
 * the element marked by the caller, and op 15 adds XAdES with a timestamp. Each result is parsed
 * with whitespace kept and then checked. The constructor creates a TsaServer on a free port and
 * writes its URL as the tsa setting. The TSA is started only inside the timestamp test.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Xunit;

namespace SSLGateNet.Tests
{
    // Ops 11, 12, 17 and 15 with the GOST stand-ins registered in machine.config and the TSA stand-in.
    public class XmlSignatureTests : Gateway
    {
        /// <summary>
        /// The envelope holds an empty BinarySecurityToken with Id CertId and a Signature
        /// containing only a KeyInfo reference to it. The gateway must fill both, and the body with
        /// wsu:Id "body" carries the amount that the tampering check changes.
        /// </summary>
        private const string Smev =
            "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
            "xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" " +
            "xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\" " +
            "xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\"><soapenv:Header><wsse:Security>" +
            "<wsse:BinarySecurityToken wsu:Id=\"CertId\"/><ds:Signature><ds:KeyInfo><wsse:SecurityTokenReference>" +
            "<wsse:Reference URI=\"#CertId\"/></wsse:SecurityTokenReference></ds:KeyInfo></ds:Signature>" +
            "</wsse:Security></soapenv:Header><soapenv:Body wsu:Id=\"body\"><m:Payment xmlns:m=\"urn:test\">100.00</m:Payment>" +
            "</soapenv:Body></soapenv:Envelope>";

        /// <summary>
        /// Stopped in every test but GisGmpSignAddsXadesWithATimeStamp, which is why op 15 fails
        /// with a TSA error in FailuresGiveTheErrorReply.
        /// </summary>
        private readonly TsaServer.TsaServer _tsa;

        public XmlSignatureTests()
        {
            // Picks a free port the same way Configure does.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int tsaPort = ((IPEndPoint) free.LocalEndpoint).Port;
            free.Stop();
            _tsa = new TsaServer.TsaServer(tsaPort);
            Start("tsa=http://127.0.0.1:" + tsaPort + "/\n");
        }

        private static XmlDocument Load(string xml)
        {
            // Whitespace is kept so the parsed document matches the bytes that were signed.
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            return document;
        }

        [Fact]
        public void SmevSignThenVerify()
        {
            string signed = CryptoText(11, User1, Smev);
            XmlDocument document = Load(signed);
            // The token must hold the base64 of the signer's certificate.
            Assert.Equal(System.Convert.ToBase64String(LoadCertificate("user1").RawData), document.GetElementsByTagName("wsse:BinarySecurityToken")[0].InnerText);
            Assert.Equal("\0", CryptoText(12, "", signed));
            Assert.Equal("\u0001", CryptoText(12, "", signed.Replace("100.00", "900.00")));
            Assert.Equal("\u0001", CryptoText(12, "", CryptoText(11, Untrusted, Smev)));
            Assert.Equal("\u0001", CryptoText(12, "", "<Unsigned/>"));
        }

        [Fact]
        public void Smev3SignsTheElementSignedByCaller()
        {
            // The element to sign has Id SIGNED_BY_CALLER, and the gateway fills the empty
            // ds:Signature.
            string signed = CryptoText(17, User2, "<Request xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">" +
                "<Data Id=\"SIGNED_BY_CALLER\">payload</Data><CallerSignature><ds:Signature/></CallerSignature></Request>");
            XmlDocument document = Load(signed);
            SignedXml signedXml = new SignedXml(document);
            // Without this, SignedXml would not accept the custom transform that the gateway's
            // signature uses.
            signedXml.SafeCanonicalizationMethods.Add("urn://smev-gov-ru/xmldsig/transform");
            signedXml.LoadXml((XmlElement) document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            // With verifySignatureOnly true, only the signature value is checked against the user2
            // certificate, not its chain.
            Assert.True(signedXml.CheckSignature(LoadCertificate("user2"), true));
        }

        [Fact]
        public void GisGmpSignAddsXadesWithATimeStamp()
        {
            // The TSA runs only for the duration of the op 15 call.
            _tsa.Start();
            XmlDocument document = Load(CryptoText(15, User1, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Charge xmlns=\"urn:gisgmp\" Id=\"I_1\"><Amount>100</Amount></Charge>"));
            _tsa.Stop();
            XmlNamespaceManager ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            ns.AddNamespace("xades", "http://uri.etsi.org/01903/v1.3.2#");
            // Selects the references of the Signature placed as a child of the root with Id I_1.
            // The first points at #I_1, and the second is typed as SignedProperties.
            XmlNodeList references = document.SelectNodes("/*[@Id='I_1']/ds:Signature/ds:SignedInfo/ds:Reference", ns);
            Assert.Equal("#I_1", references[0].Attributes["URI"].Value);
            Assert.Equal("http://uri.etsi.org/01903#SignedProperties", references[1].Attributes["Type"].Value);
            Assert.NotNull(document.SelectSingleNode("//xades:SignedProperties/xades:SignedSignatureProperties/xades:SigningCertificate", ns));
            XmlElement timeStamp = (XmlElement) document.SelectSingleNode("//xades:UnsignedSignatureProperties/xades:SignatureTimeStamp", ns);
            // The timestamp covers the SignatureValue with Id signatureValueId, which the last
            // assertion confirms exists.
            Assert.Equal("#signatureValueId", timeStamp["xades:HashDataInfo"].GetAttribute("uri"));
            Assert.NotEmpty(timeStamp["xades:EncapsulatedTimeStamp"].InnerText);
            Assert.NotNull(document.SelectSingleNode("//ds:SignatureValue[@Id='signatureValueId']", ns));
        }

        [Fact]
        public void FailuresGiveTheErrorReply()
        {
            // A root without an Id attribute is rejected.
            Assert.Contains("не имеет атрибут Id", Crypto(15, User1, Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><Charge/>"), out _));
            // The TSA is not running here, so the timestamp request fails.
            Assert.StartsWith("Exception occurred during TSA timestamp request", Crypto(15, User1, Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><Charge Id=\"I_2\"/>"), out _));
            // An unknown serial is reported by name.
            Assert.Equal("Certificate is not found: DEADBEEF", Crypto(11, "DEADBEEF", Encoding.UTF8.GetBytes(Smev), out _));
        }
    }
}
