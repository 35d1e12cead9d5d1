/*
 * Scans the current user's personal certificate store every five seconds for certificates that
 * have a private key and pass IsGost, and picks the one whose thumbprint matches the configured
 * thumbprint. The constructor starts the timer, and each tick calls Reload. Reload raises
 * OnCertChanged whenever the matched certificate's thumbprint differs from the previous one,
 * including when a match appears or disappears. GetStr turns the thumbprint and the current match
 * into a status text.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Timers;

namespace FssAgent
{
    class CertUpdater
    {
        /// <summary>
        /// Set to a 5000 ms interval with AutoReset, so ticks repeat; Elapsed runs on a thread pool
        /// thread, not on the thread that created this object.
        /// </summary>
        System.Timers.Timer tim;

        public delegate void CertChangedEvent();
        /// <summary>
        /// Starts as an empty delegate, so OnCertChanged() can be invoked without a null check even
        /// when nothing has subscribed.
        /// </summary>
        public CertChangedEvent OnCertChanged = delegate {  };

        public string thumbprint;
        public X509Certificate2 cert;
        public List<X509Certificate2> allCerts = new List<X509Certificate2>();

        public CertUpdater()
        {
            tim = new Timer(5000);
            tim.Elapsed += ReloadTimer;
            tim.AutoReset = true;
            tim.Enabled = true;
        }
        void ReloadTimer(System.Object source, ElapsedEventArgs e)
        {
            Reload();
        }
        public void Reload()
        {
            // The provider types are set on every reload, before any certificate is read from the
            // store.
            GostCryptography.Config.GostCryptoConfig.ProviderType = GostCryptography.Base.ProviderType.CryptoPro;
            GostCryptography.Config.GostCryptoConfig.ProviderType_2012_512 = GostCryptography.Base.ProviderType.CryptoPro_2012_512;

            allCerts.Clear();

            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            try
            {
                var collection = store.Certificates;
                foreach (X509Certificate2 c in collection)
                {
                    if (c.HasPrivateKey && c.IsGost())
                        allCerts.Add(c);
                }
            }
            finally
            {
                store.Close();
            }

            X509Certificate2 foundCert=null;
            // An empty thumbprint means no selection, so foundCert stays null, and a previously
            // found certificate then triggers a change to null.
            if (thumbprint != "")
            {
                int idx = allCerts.FindIndex(c => c.Thumbprint == thumbprint);
                if (idx > -1)
                    foundCert = allCerts[idx];
            }

            // Compared by thumbprint, as a new scan gives new objects for the same certificate, so
            // the event fires only when the found certificate appears, goes or is another one.
            if (foundCert?.Thumbprint != cert?.Thumbprint)
            {
                cert = foundCert;
                OnCertChanged();
            }
        }

        public string GetStr()
        {
            // The checks run in order: no selection is reported first, then no match found by the
            // last Reload.
            if (thumbprint == "")
                return "Сертификат не выбран!";
            if (cert == null)
                return "Сертификат не найден, установите ключ или смените сертификат!";

            return "Сертификат: " + cert.Subject;
        }
    }
}
