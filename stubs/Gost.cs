// Stand-in for the GOST algorithms of the GOST provider's .NET SDK, which is not to be had here.
// "gostr3411" is a real GOST R 34.11-94 digest (BouncyCastle); "gostr34102001-gostr3411" signs
// and checks that digest with the key the certificate holds (RSA here, PKCS#1 v1.5).
// register-gost.sh names both in Mono's machine.config, as the SDK's installation does.
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace CryptoPro.Sharpei
{
    public class Gost3411 : HashAlgorithm
    {
        private readonly Gost3411Digest _digest = new Gost3411Digest();

        public Gost3411()
        {
            HashSizeValue = 256;
        }

        public override void Initialize()
        {
            _digest.Reset();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            _digest.BlockUpdate(array, ibStart, cbSize);
        }

        protected override byte[] HashFinal()
        {
            byte[] result = new byte[_digest.GetDigestSize()];
            _digest.DoFinal(result, 0);
            return result;
        }
    }

    public class GostSignatureDescription : SignatureDescription
    {
        public GostSignatureDescription()
        {
            KeyAlgorithm = typeof(RSA).FullName;
            DigestAlgorithm = typeof(Gost3411).AssemblyQualifiedName;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            return new GostSignatureFormatter(key);
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            return new GostSignatureDeformatter(key);
        }
    }

    internal class GostSignatureFormatter : AsymmetricSignatureFormatter
    {
        private AsymmetricAlgorithm _key;

        public GostSignatureFormatter(AsymmetricAlgorithm key)
        {
            _key = key;
        }

        public override void SetKey(AsymmetricAlgorithm key)
        {
            _key = key;
        }

        public override void SetHashAlgorithm(string strName)
        {
        }

        public override byte[] CreateSignature(byte[] rgbHash)
        {
            // The key is cast to RSA, so a GOST R 34.10 key, which the SDK's formatter signs with,
            // fails here with InvalidCastException.
            ISigner signer = CreateSigner(true, DotNetUtilities.GetRsaKeyPair((RSA) _key).Private);
            signer.BlockUpdate(rgbHash, 0, rgbHash.Length);
            return signer.GenerateSignature();
        }

        internal static ISigner CreateSigner(bool forSigning, ICipherParameters key)
        {
            ISigner signer = new RsaDigestSigner(new NullDigest(), CryptoProObjectIdentifiers.GostR3411);
            signer.Init(forSigning, key);
            return signer;
        }
    }

    internal class GostSignatureDeformatter : AsymmetricSignatureDeformatter
    {
        private AsymmetricAlgorithm _key;

        public GostSignatureDeformatter(AsymmetricAlgorithm key)
        {
            _key = key;
        }

        public override void SetKey(AsymmetricAlgorithm key)
        {
            _key = key;
        }

        public override void SetHashAlgorithm(string strName)
        {
        }

        public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
        {
            ISigner signer = GostSignatureFormatter.CreateSigner(false, DotNetUtilities.GetRsaPublicKey((RSA) _key));
            signer.BlockUpdate(rgbHash, 0, rgbHash.Length);
            return signer.VerifySignature(rgbSignature);
        }
    }
}
