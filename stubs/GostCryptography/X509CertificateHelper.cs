// Stand-in for the GostCryptography package: tells GOST certificates apart by the OID of their
// public key (GOST R 34.10-2001, 2012-256, 2012-512).
using System;

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509CertificateHelper
    {
        static readonly string[] gostKeyOids = { "1.2.643.2.2.19", "1.2.643.7.1.1.1.1", "1.2.643.7.1.1.1.2" };

        public static bool IsGost(this X509Certificate2 certificate)
        {
            return Array.IndexOf(gostKeyOids, certificate.GetKeyAlgorithm()) >= 0;
        }
    }
}
