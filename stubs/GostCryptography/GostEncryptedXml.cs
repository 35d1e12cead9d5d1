// Stand-in for the GostCryptography package: XML encryption with GOST 28147-89 (CFB, IV before
// the ciphertext) under a fresh session key. The session key travels in an EncryptedKey for the
// recipient's GOST public key: VKO agreement with an ephemeral key, then the GOST 28147-89 key
// wrap of RFC 4357; its CipherValue is UKM (8) || wrapped key (32 + MAC 4) || ephemeral point.
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using GostCryptography.Base;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace GostCryptography.Xml
{
    public class GostEncryptedXml
    {
        public const string gost28147Url = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147";
        public const string keyTransportUrl = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256";

        static readonly SecureRandom random = new SecureRandom();
        readonly XmlDocument document;

        public GostEncryptedXml(XmlDocument document) : this(Config.GostCryptoConfig.ProviderType, document)
        {
        }

        /// <summary>
        /// The provider type is ignored in this stub. The GostCryptography package uses it to pick
        /// the cryptographic provider, whereas all the work here goes through BouncyCastle.
        /// </summary>
        public GostEncryptedXml(ProviderType providerType, XmlDocument document)
        {
            this.document = document;
        }

        public EncryptedData Encrypt(XmlElement element, X509Certificate2 certificate)
        {
            byte[] sessionKey = SecureRandom.GetNextBytes(random, 32);
            byte[] iv = SecureRandom.GetNextBytes(random, 8);
            byte[] cipherText = Cfb(true, sessionKey, iv, Encoding.UTF8.GetBytes(element.OuterXml));

            var encryptedKey = new EncryptedKey
            {
                EncryptionMethod = new EncryptionMethod(keyTransportUrl),
                CipherData = new CipherData(WrapKey(sessionKey, GostKeyContainer.PublicKey(certificate)))
            };
            encryptedKey.KeyInfo.AddClause(new KeyInfoX509Data(certificate));

            var encryptedData = new EncryptedData
            {
                Type = EncryptedXml.XmlEncElementUrl,
                EncryptionMethod = new EncryptionMethod(gost28147Url),
                CipherData = new CipherData(Arrays.Concatenate(iv, cipherText))
            };
            encryptedData.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKey));
            return encryptedData;
        }

        /// <summary>
        /// Replaces each EncryptedData of the document by its plaintext, unwrapping the session key
        /// with the private key of the certificate named in its EncryptedKey.
        /// </summary>
        public void DecryptDocument()
        {
            var nsMan = new XmlNamespaceManager(document.NameTable);
            nsMan.AddNamespace("xenc", EncryptedXml.XmlEncNamespaceUrl);
            foreach (XmlElement element in document.SelectNodes("//xenc:EncryptedData", nsMan).Cast<XmlElement>().ToList())
            {
                var encryptedData = new EncryptedData();
                encryptedData.LoadXml(element);
                var encryptedKey = encryptedData.KeyInfo.OfType<KeyInfoEncryptedKey>().First().EncryptedKey;
                var certificate = (X509Certificate2)encryptedKey.KeyInfo.OfType<KeyInfoX509Data>().First().Certificates[0];
                byte[] sessionKey = UnwrapKey(encryptedKey.CipherData.CipherValue, GostKeyContainer.Load(certificate));

                byte[] data = encryptedData.CipherData.CipherValue;
                byte[] plainText = Cfb(false, sessionKey, Arrays.CopyOfRange(data, 0, 8), Arrays.CopyOfRange(data, 8, data.Length));
                var fragment = document.CreateDocumentFragment();
                fragment.InnerXml = Encoding.UTF8.GetString(plainText);
                element.ParentNode.ReplaceChild(fragment, element);
            }
        }

        static byte[] Cfb(bool forEncryption, byte[] key, byte[] iv, byte[] input)
        {
            var cipher = new BufferedBlockCipher(new CfbBlockCipher(new Gost28147Engine(), 64));
            cipher.Init(forEncryption, new ParametersWithIV(new KeyParameter(key), iv));
            return cipher.DoFinal(input);
        }

        static byte[] WrapKey(byte[] sessionKey, ECPublicKeyParameters recipient)
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(recipient.Parameters, random));
            var ephemeral = generator.GenerateKeyPair();
            byte[] ukm = SecureRandom.GetNextBytes(random, 8);
            byte[] kek = Vko((ECPrivateKeyParameters)ephemeral.Private, recipient.Q, ukm);

            return Arrays.ConcatenateAll(ukm, Ecb(true, kek, sessionKey, 0), Mac(kek, ukm, sessionKey),
                ((ECPublicKeyParameters)ephemeral.Public).Q.GetEncoded(false));
        }

        static byte[] UnwrapKey(byte[] value, ECPrivateKeyParameters key)
        {
            byte[] ukm = Arrays.CopyOfRange(value, 0, 8);
            ECPoint ephemeral = key.Parameters.Curve.DecodePoint(Arrays.CopyOfRange(value, 44, value.Length));
            byte[] kek = Vko(key, ephemeral, ukm);

            byte[] sessionKey = Ecb(false, kek, value, 8);
            if (!Arrays.FixedTimeEquals(Mac(kek, ukm, sessionKey), Arrays.CopyOfRange(value, 40, 44)))
                throw new InvalidCipherTextException("Неверная имитовставка ключа");
            return sessionKey;
        }

        /// <summary>
        /// VKO GOST R 34.10-2012: the point (h * ukm * d) Q, its coordinates little-endian, hashed
        /// with GOST R 34.11-2012 (256 bits).
        /// </summary>
        static byte[] Vko(ECPrivateKeyParameters key, ECPoint point, byte[] ukm)
        {
            var parameters = key.Parameters;
            BigInteger k = parameters.H.Multiply(new BigInteger(1, Arrays.Reverse(ukm))).Multiply(key.D).Mod(parameters.N);
            ECPoint p = point.Multiply(k).Normalize();
            byte[] xy = Arrays.Concatenate(Arrays.Reverse(p.AffineXCoord.GetEncoded()), Arrays.Reverse(p.AffineYCoord.GetEncoded()));
            return new Gost3411_2012_256().ComputeHash(xy);
        }

        /// <summary>
        /// GOST 28147-89 in simple replacement over the 32 bytes of a key from offset.
        /// </summary>
        static byte[] Ecb(bool forEncryption, byte[] kek, byte[] input, int offset)
        {
            var engine = new Gost28147Engine();
            engine.Init(forEncryption, new KeyParameter(kek));
            var output = new byte[32];
            for (int i = 0; i < 32; i += 8)
                engine.ProcessBlock(input, offset + i, output, i);
            return output;
        }

        static byte[] Mac(byte[] kek, byte[] ukm, byte[] sessionKey)
        {
            var mac = new Gost28147Mac();
            mac.Init(new ParametersWithIV(new KeyParameter(kek), ukm));
            mac.BlockUpdate(sessionKey, 0, sessionKey.Length);
            var result = new byte[4];
            mac.DoFinal(result, 0);
            return result;
        }
    }
}
