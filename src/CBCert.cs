/*
 * Holds an X509 certificate together with a display label fixed at construction. The label is the
 * subject plus the expiration date, or a placeholder text when no certificate is given.
 */
using System.Security.Cryptography.X509Certificates;

namespace FssAgent
{
    /// <summary>
    /// Обертка X509Certificate2 для ComboBox
    /// </summary>
    public class CBCert
    {
        public X509Certificate2 cert;
        string name;

        /// <summary>
        /// A null certificate is also the default, and it leaves the public cert field null, so
        /// callers must check that field before using it.
        /// </summary>
        public CBCert(X509Certificate2 cert = null)
        {
            this.cert = cert;
            if (cert != null)
            {
                // The label is computed only once, so later changes to the cert field do not
                // update what ToString returns.
                this.name = cert.Subject + " " + cert.GetExpirationDateString();
            }
            else
            {
                this.name = "Нет сертификата";
            }
        }

        public override string ToString()
        {
            return name;
        }
    }

}
