// Stand-in for the dependency installer: -InstallRootCert adds this machine's CA bundle
// (Debian's ca-certificates) to the LocalMachine Root store.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace DependencyInstaller
{
    public static class Program
    {
        private const string CaBundle = "/etc/ssl/certs/ca-certificates.crt";

        public static int Main(string[] args)
        {
            if (!args.Contains("-InstallRootCert"))
            {
                Console.Error.WriteLine("usage: DependencyInstaller.exe -InstallRootCert");
                return 87;
            }

            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            var added = 0;
            foreach (Match pem in Regex.Matches(File.ReadAllText(CaBundle),
                         "-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----", RegexOptions.Singleline))
            {
                var certificate = new X509Certificate2(Convert.FromBase64String(pem.Groups[1].Value));
                if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count == 0)
                {
                    store.Add(certificate);
                    added++;
                }
            }
            store.Close();
            Console.WriteLine($"{added} root certificates added");
            return 0;
        }
    }
}
