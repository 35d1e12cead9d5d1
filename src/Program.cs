using System;
using System.Windows.Forms;
using WelveNor;

namespace FssAgent
{
    static class Program
    {
        public static GatewayApi gwApi = new GatewayApi();
        public static Settings settings = new Settings();
        public static CertUpdater certUpd = new CertUpdater();

        /// <summary>
        /// The certificates are loaded before the settings, so Settings.Load can match the saved
        /// FSS certificate.
        /// </summary>
        [STAThread]
        static void Main()
        {
            CryptoFSS.LoadNspMan();
            CryptoFSS.LoadCerts();
            settings.Load();
            certUpd.Reload();
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
