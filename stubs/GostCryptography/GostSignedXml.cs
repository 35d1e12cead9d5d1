// Stand-in for the GostCryptography package: XML signature with GOST R 34.10-2012 over a
// GOST R 34.11-2012 (256 bits) digest, done by BouncyCastle. The digest and signature URIs are
// registered with CryptoConfig, so SignedXml computes references and SignedInfo as usual.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using GostCryptography.Base;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace GostCryptography.Xml
{
    public class GostSignedXml : SignedXml
    {
        public const string digestMethod = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256";
        public const string signatureMethod = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256";

        public Func<XmlDocument, string, XmlElement> GetIdElementHandler { get; set; }

        static GostSignedXml()
        {
            CryptoConfig.AddAlgorithm(typeof(Gost3411_2012_256), digestMethod);
            CryptoConfig.AddAlgorithm(typeof(Gost3410_2012_256SignatureDescription), signatureMethod);
        }

        public GostSignedXml(XmlDocument document) : base(document)
        {
        }

        /// <summary>
        /// Takes the certificate's private key from its key container; a certificate without one
        /// is refused.
        /// </summary>
        public void SetSigningCertificate(X509Certificate2 certificate)
        {
            SigningKey = new GostPrivateKey(GostKeyContainer.Load(certificate));
            // This stub sets the signature method to GOST R 34.10-2012 with a 256-bit digest for
            // every certificate. The real GostCryptography package takes the method from the
            // certificate's key algorithm, so it also signs with 2001 and 2012-512 keys.
            SignedInfo.SignatureMethod = signatureMethod;
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            return GetIdElementHandler != null ? GetIdElementHandler(document, idValue) : base.GetIdElement(document, idValue);
        }
    }

    public class Gost3411_2012_256 : HashAlgorithm
    {
        readonly Gost3411_2012_256Digest digest = new Gost3411_2012_256Digest();

        public Gost3411_2012_256()
        {
            HashSizeValue = 256;
        }

        public override void Initialize()
        {
            digest.Reset();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            digest.BlockUpdate(array, ibStart, cbSize);
        }

        protected override byte[] HashFinal()
        {
            var hash = new byte[digest.GetDigestSize()];
            digest.DoFinal(hash, 0);
            return hash;
        }
    }

    class GostPrivateKey : AsymmetricAlgorithm
    {
        public readonly ECPrivateKeyParameters key;

        public GostPrivateKey(ECPrivateKeyParameters key)
        {
            this.key = key;
            KeySizeValue = key.Parameters.N.BitLength;
        }

        public override string SignatureAlgorithm => GostSignedXml.signatureMethod;
    }

    public class Gost3410_2012_256SignatureDescription : SignatureDescription
    {
        public override HashAlgorithm CreateDigest()
        {
            return new Gost3411_2012_256();
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            return new Formatter { key = (GostPrivateKey)key };
        }

        /// <summary>
        /// The signature value is s || r, each as many big-endian bytes as the curve's order.
        /// </summary>
        class Formatter : AsymmetricSignatureFormatter
        {
            public GostPrivateKey key;

            public override void SetKey(AsymmetricAlgorithm key)
            {
                this.key = (GostPrivateKey)key;
            }

            public override void SetHashAlgorithm(string strName)
            {
            }

            public override byte[] CreateSignature(byte[] rgbHash)
            {
                var signer = new ECGost3410Signer();
                signer.Init(true, new ParametersWithRandom(key.key, new SecureRandom()));
                var rs = signer.GenerateSignature(rgbHash);
                int size = (key.KeySize + 7) / 8;
                return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(size, rs[1]), BigIntegers.AsUnsignedByteArray(size, rs[0]));
            }
        }
    }
}
