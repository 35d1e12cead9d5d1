// Stand-in for the key containers of the CryptoPro CSP: under Mono X509Certificate2 never holds a
// GOST private key, so each certificate's key lies in a folder of its own, one file per thumbprint
// (<thumbprint>.key, the DER of its PKCS#8 PrivateKeyInfo).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace GostCryptography.Base
{
    static class GostKeyContainer
    {
        public static readonly string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GostCryptography", "keys");

        public static ECPrivateKeyParameters Load(X509Certificate2 certificate)
        {
            string path = Path.Combine(folder, certificate.Thumbprint + ".key");
            if (!File.Exists(path))
                throw new CryptographicException("Закрытый ключ сертификата " + certificate.Thumbprint + " не найден (" + path + ")");
            return (ECPrivateKeyParameters)PrivateKeyFactory.CreateKey(File.ReadAllBytes(path));
        }

        public static ECPublicKeyParameters PublicKey(X509Certificate2 certificate)
        {
            return (ECPublicKeyParameters)new Org.BouncyCastle.X509.X509CertificateParser()
                .ReadCertificate(certificate.RawData).GetPublicKey();
        }
    }
}
