// Stand-in for the XAdES classes (namespace Microsoft.Xades), which no registry serves.
// Only the members that SSLGateNet calls: XAdES 1.3.2 QualifyingProperties with the signed
// signature properties and a signature time-stamp, written into an XML-DSig signature.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Microsoft.Xades
{
    public enum KnownSignatureStandard
    {
        XmlDsig,
        XAdES
    }

    public class XadesSignedXml : SignedXml
    {
        public const string XadesNamespaceUri = "http://uri.etsi.org/01903/v1.3.2#";
        public const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";

        private XadesObject _xadesObject;
        private XmlElement _xadesElement;

        public XadesSignedXml(XmlDocument document) : base(document)
        {
        }

        public KnownSignatureStandard SignatureStandard => _xadesObject == null ? KnownSignatureStandard.XmlDsig : KnownSignatureStandard.XAdES;

        public string SignatureValueId { get; set; }

        public UnsignedProperties UnsignedProperties
        {
            get => _xadesObject.QualifyingProperties.UnsignedProperties;
            set => _xadesObject.QualifyingProperties.UnsignedProperties = value;
        }

        public void AddXadesObject(XadesObject xadesObject)
        {
            _xadesObject = xadesObject;
            SignedProperties signedProperties = xadesObject.QualifyingProperties.SignedProperties;
            signedProperties.Id = signedProperties.Id ?? xadesObject.Id + "-SignedProperties";
            _xadesElement = xadesObject.GetXml(new XmlDocument());
            AddObject(new DataObject { Data = _xadesElement.ChildNodes, Id = xadesObject.Id });
            Reference reference = new Reference("#" + signedProperties.Id) { Type = SignedPropertiesType };
            reference.AddTransform(new XmlDsigExcC14NTransform());
            AddReference(reference);
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            XmlElement element = base.GetIdElement(document, idValue);
            if (element == null && _xadesElement != null)
            {
                element = _xadesElement.SelectSingleNode(".//*[@Id='" + idValue + "']") as XmlElement;
            }
            return element;
        }

        public new XmlElement GetXml()
        {
            XmlElement signature = base.GetXml();
            if (SignatureValueId != null)
            {
                ((XmlElement) signature.GetElementsByTagName("SignatureValue", XmlDsigNamespaceUrl)[0]).SetAttribute("Id", SignatureValueId);
            }
            if (_xadesObject?.QualifyingProperties.UnsignedProperties.HasContent == true)
            {
                XmlElement qualifyingProperties = (XmlElement) signature.GetElementsByTagName("QualifyingProperties", XadesNamespaceUri)[0];
                qualifyingProperties.AppendChild(_xadesObject.QualifyingProperties.UnsignedProperties.GetXml(signature.OwnerDocument));
            }
            return signature;
        }

        internal static XmlElement CreateElement(XmlDocument document, string name, string text = null)
        {
            return CreateElement(document, "xades", name, XadesNamespaceUri, text);
        }

        internal static XmlElement CreateDsElement(XmlDocument document, string name, string text = null)
        {
            return CreateElement(document, "ds", name, XmlDsigNamespaceUrl, text);
        }

        private static XmlElement CreateElement(XmlDocument document, string prefix, string name, string namespaceUri, string text)
        {
            XmlElement element = document.CreateElement(prefix, name, namespaceUri);
            if (text != null)
            {
                element.InnerText = text;
            }
            return element;
        }
    }

    public class XadesObject
    {
        public string Id { get; set; }

        public QualifyingProperties QualifyingProperties { get; set; } = new QualifyingProperties();

        public XmlElement GetXml(XmlDocument document)
        {
            XmlElement element = XadesSignedXml.CreateDsElement(document, "Object");
            element.SetAttribute("Id", Id);
            element.AppendChild(QualifyingProperties.GetXml(document));
            return element;
        }
    }

    public class QualifyingProperties
    {
        public string Target { get; set; }

        public SignedProperties SignedProperties { get; set; } = new SignedProperties();

        public UnsignedProperties UnsignedProperties { get; set; } = new UnsignedProperties();

        public XmlElement GetXml(XmlDocument document)
        {
            // Only the signed properties are written here, and XadesSignedXml.GetXml appends the
            // unsigned ones to the finished signature. The library's QualifyingProperties writes
            // its unsigned properties itself.
            XmlElement element = XadesSignedXml.CreateElement(document, "QualifyingProperties");
            element.SetAttribute("Target", Target);
            element.AppendChild(SignedProperties.GetXml(document));
            return element;
        }
    }

    public class SignedProperties
    {
        public string Id { get; set; }

        public SignedSignatureProperties SignedSignatureProperties { get; set; } = new SignedSignatureProperties();

        public XmlElement GetXml(XmlDocument document)
        {
            XmlElement element = XadesSignedXml.CreateElement(document, "SignedProperties");
            element.SetAttribute("Id", Id);
            element.AppendChild(SignedSignatureProperties.GetXml(document));
            return element;
        }
    }

    public class SignedSignatureProperties
    {
        public DateTime SigningTime { get; set; }

        public SigningCertificate SigningCertificate { get; set; } = new SigningCertificate();

        public SignaturePolicyIdentifier SignaturePolicyIdentifier { get; set; } = new SignaturePolicyIdentifier();

        public XmlElement GetXml(XmlDocument document)
        {
            XmlElement element = XadesSignedXml.CreateElement(document, "SignedSignatureProperties");
            element.AppendChild(XadesSignedXml.CreateElement(document, "SigningTime", XmlConvert.ToString(SigningTime, XmlDateTimeSerializationMode.Local)));
            element.AppendChild(SigningCertificate.GetXml(document));
            element.AppendChild(SignaturePolicyIdentifier.GetXml(document));
            return element;
        }
    }

    public class SigningCertificate
    {
        public List<Cert> CertCollection { get; } = new List<Cert>();

        public XmlElement GetXml(XmlDocument document)
        {
            XmlElement element = XadesSignedXml.CreateElement(document, "SigningCertificate");
            foreach (Cert cert in CertCollection)
            {
                element.AppendChild(cert.GetXml(document));
            }
            return element;
        }
    }

    public class Cert
    {
        public CertDigest CertDigest { get; set; } = new CertDigest();

        public IssuerSerial IssuerSerial { get; set; } = new IssuerSerial();

        public XmlElement GetXml(XmlDocument document)
        {
            XmlElement element = XadesSignedXml.CreateElement(document, "Cert");
            XmlElement certDigest = element.AppendChild(XadesSignedXml.CreateElement(document, "CertDigest")) as XmlElement;
            XmlElement digestMethod = XadesSignedXml.CreateDsElement(document, "DigestMethod");
            digestMethod.SetAttribute("Algorithm", CertDigest.DigestMethod.Algorithm);
            certDigest.AppendChild(digestMethod);
            certDigest.AppendChild(XadesSignedXml.CreateDsElement(document, "DigestValue", Convert.ToBase64String(CertDigest.DigestValue)));
            XmlElement issuerSerial = element.AppendChild(XadesSignedXml.CreateElement(document, "IssuerSerial")) as XmlElement;
            issuerSerial.AppendChild(XadesSignedXml.CreateDsElement(document, "X509IssuerName", IssuerSerial.X509IssuerName));
            issuerSerial.AppendChild(XadesSignedXml.CreateDsElement(document, "X509SerialNumber", IssuerSerial.X509SerialNumber));
            return element;
        }
    }

    public class CertDigest
    {
        public DigestMethod DigestMethod { get; set; } = new DigestMethod();

        public byte[] DigestValue { get; set; }
    }

    public class DigestMethod
    {
        public string Algorithm { get; set; }
    }

    public class IssuerSerial
    {
        public string X509IssuerName { get; set; }

        public string X509SerialNumber { get; set; }
    }

    public class SignaturePolicyIdentifier
    {
        public bool SignaturePolicyImplied { get; set; }

        public XmlElement GetXml(XmlDocument document)
        {
            XmlElement element = XadesSignedXml.CreateElement(document, "SignaturePolicyIdentifier");
            if (SignaturePolicyImplied)
            {
                element.AppendChild(XadesSignedXml.CreateElement(document, "SignaturePolicyImplied"));
            }
            return element;
        }
    }

    public class UnsignedProperties
    {
        public UnsignedSignatureProperties UnsignedSignatureProperties { get; set; } = new UnsignedSignatureProperties();

        public bool HasContent => UnsignedSignatureProperties.SignatureTimeStampCollection.Count > 0;

        public XmlElement GetXml(XmlDocument document)
        {
            XmlElement element = XadesSignedXml.CreateElement(document, "UnsignedProperties");
            XmlElement properties = XadesSignedXml.CreateElement(document, "UnsignedSignatureProperties");
            foreach (TimeStamp timeStamp in UnsignedSignatureProperties.SignatureTimeStampCollection)
            {
                properties.AppendChild(timeStamp.GetXml(document));
            }
            element.AppendChild(properties);
            return element;
        }
    }

    public class UnsignedSignatureProperties
    {
        public List<TimeStamp> SignatureTimeStampCollection { get; } = new List<TimeStamp>();
    }

    public class TimeStamp
    {
        private readonly string _tagName;

        public TimeStamp(string tagName)
        {
            _tagName = tagName;
        }

        public EncapsulatedPKIData EncapsulatedTimeStamp { get; set; } = new EncapsulatedPKIData();

        public List<HashDataInfo> HashDataInfoCollection { get; } = new List<HashDataInfo>();

        public XmlElement GetXml(XmlDocument document)
        {
            XmlElement element = XadesSignedXml.CreateElement(document, _tagName);
            foreach (HashDataInfo hashDataInfo in HashDataInfoCollection)
            {
                XmlElement info = XadesSignedXml.CreateElement(document, "HashDataInfo");
                info.SetAttribute("uri", hashDataInfo.UriAttribute);
                element.AppendChild(info);
            }
            XmlElement encapsulated = XadesSignedXml.CreateElement(document, "EncapsulatedTimeStamp", Convert.ToBase64String(EncapsulatedTimeStamp.PkiData));
            encapsulated.SetAttribute("Id", EncapsulatedTimeStamp.Id);
            element.AppendChild(encapsulated);
            return element;
        }
    }

    public class EncapsulatedPKIData
    {
        public string Id { get; set; }

        public byte[] PkiData { get; set; }
    }

    public class HashDataInfo
    {
        public string UriAttribute { get; set; }
    }
}
