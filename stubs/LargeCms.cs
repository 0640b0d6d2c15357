// Stand-in for the LargeCMS library (streaming CMS for files too large for memory), which no
// registry serves. Only the members that SSLGateNet calls; BouncyCastle's streaming CMS
// generators and parsers do the work.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace LargeCMS
{
    public class SignedLargeCms
    {
        private readonly List<SignerInformation> _signers = new List<SignerInformation>();
        private IStore<BcCertificate> _certificates;

        public X509Certificate2Collection SignerCertificates { get; } = new X509Certificate2Collection();

        public void EncodeAndSign(X509Certificate2 signer, bool detached, Stream content, Stream output)
        {
            BcCertificate certificate = DotNetUtilities.FromX509Certificate(signer);
            CmsSignedDataStreamGenerator generator = new CmsSignedDataStreamGenerator();
            generator.AddSigner(DotNetUtilities.GetKeyPair(signer.PrivateKey).Private, certificate, CmsSignedGenerator.DigestSha256);
            generator.AddCertificates(CollectionUtilities.CreateStore(new[] { certificate }));
            using (Stream signed = generator.Open(output, !detached))
            {
                content.CopyTo(signed);
            }
        }

        // message is a CMS SignedData; detachedContent is the content of a detached one, else null.
        public void Decode(Stream detachedContent, Stream message, Stream output)
        {
            CmsSignedDataParser parser = detachedContent == null
                ? new CmsSignedDataParser(message)
                : new CmsSignedDataParser(new CmsTypedStream(detachedContent), message);
            CmsTypedStream content = parser.GetSignedContent();
            if (output != null)
            {
                content.ContentStream.CopyTo(output);
            }
            else
            {
                content.Drain();
            }
            _certificates = parser.GetCertificates();
            _signers.AddRange(parser.GetSignerInfos().GetSigners());
        }

        public void CheckSignature()
        {
            if (_signers.Count == 0)
            {
                throw new CryptographicException("the message has no signer");
            }
            foreach (SignerInformation signer in _signers)
            {
                BcCertificate certificate = _certificates.EnumerateMatches(signer.SignerID).FirstOrDefault();
                if (certificate == null || !signer.Verify(certificate))
                {
                    throw new CryptographicException("the signature is not valid");
                }
                X509Certificate2 signerCertificate = new X509Certificate2(certificate.GetEncoded());
                if (!new X509Chain().Build(signerCertificate))
                {
                    throw new CryptographicException("the signer's certificate is not trusted");
                }
                SignerCertificates.Add(signerCertificate);
            }
        }
    }

    public class EnvelopedLargeCms
    {
        public void EncryptAndEncode(X509Certificate2Collection recipients, string contentAlgorithmOid, Stream content, Stream output)
        {
            CmsEnvelopedDataStreamGenerator generator = new CmsEnvelopedDataStreamGenerator();
            foreach (X509Certificate2 recipient in recipients)
            {
                generator.AddKeyTransRecipient(DotNetUtilities.FromX509Certificate(recipient));
            }
            using (Stream encrypted = generator.Open(output, contentAlgorithmOid))
            {
                content.CopyTo(encrypted);
            }
        }

        public void DecodeAndDecrypt(Stream input, Stream output)
        {
            RecipientInformationStore recipients = new CmsEnvelopedDataParser(input).GetRecipientInfos();
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                foreach (X509Certificate2 certificate in store.Certificates)
                {
                    if (!certificate.HasPrivateKey)
                    {
                        continue;
                    }
                    BcCertificate bcCertificate = DotNetUtilities.FromX509Certificate(certificate);
                    RecipientID id = new RecipientID { Issuer = bcCertificate.IssuerDN, SerialNumber = bcCertificate.SerialNumber };
                    RecipientInformation recipient = recipients.GetFirstRecipient(id);
                    if (recipient != null)
                    {
                        recipient.GetContentStream(DotNetUtilities.GetKeyPair(certificate.PrivateKey).Private).ContentStream.CopyTo(output);
                        return;
                    }
                }
            }
            finally
            {
                store.Close();
            }
            throw new CryptographicException("no recipient's certificate with a private key is in the store");
        }
    }
}
