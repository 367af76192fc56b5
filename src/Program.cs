/*
 * Turns launch arguments into a site, start address, developer flag and data folder, then runs a
 * GameWindow with them.
 */
using System;
using System.Windows.Forms;

namespace MercCity
{
    static class Program
    {
        public const string Version = "1.0.2";
        public const string DefaultSite = "https://game-portal.example";
        [STAThread]
        static void Main(string[] args)
        {
            // Replaces, rather than adds to, the allowed protocols, so only TLS 1.2 remains.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string site = DefaultSite;
            string openUrl = null;
            bool dev = false;
            string dataDir = null;
            foreach (string a in args)
            {
                if (a.StartsWith("--site=")) site = a.Substring(7).TrimEnd('/');
                if (a.StartsWith("--url=")) openUrl = a.Substring(6);
                if (a == "--dev") dev = true;
                if (a.StartsWith("--data=")) dataDir = a.Substring(7);
            }
            string env = Environment.GetEnvironmentVariable("MERC_SITE");
            // Checked after the loop, so a non-empty MERC_SITE overrides any --site argument.
            if (!string.IsNullOrEmpty(env)) site = env.TrimEnd('/');
            Application.Run(new GameWindow(site, dev, openUrl, dataDir));
        }
    }
}
