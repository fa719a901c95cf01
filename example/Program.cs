using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using EnrollmentLib;

namespace Example
{
    class ConsoleUpdater : EnrollmentUpdater
    {
        public void Update(string message, bool success = false, Exception exception = null)
        {
            Console.WriteLine(message);
            if (exception != null)
                Console.WriteLine("  " + exception.Message);
        }

        /// <summary>
        /// Receives the issued chain with the leaf first; the tests read the subject from chain[0].
        /// </summary>
        public void FinalizeCert(List<byte[]> certChain, string keyName)
        {
            Console.WriteLine("Key: " + keyName);
            foreach (var cert in certChain)
                Console.WriteLine("  " + X509CertificateLoader.LoadCertificate(cert).Subject);
            Utils.InstallCertChainCAs(certChain, this);
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            // A missing argument throws IndexOutOfRangeException here, before anything is printed.
            var file = ProtocolFile.FromURL(new Uri(args[0]));
            if (file == null)
            {
                Console.WriteLine("The request could not be loaded.");
                return 1;
            }
            var properties = file.GetCSRProperties();
            Console.WriteLine("Key algorithm: " + properties.KeyAlgorithmName);
            Console.WriteLine("Key size: " + properties.KeySize);
            Console.WriteLine("Hash algorithm: " + properties.HashAlgorithmName);
            Console.WriteLine("Storage provider: " + properties.KeyStorageProviderName);
            Console.WriteLine("Subject: " + properties.Subject);
            // Exit code 0 only means the request loaded. The outcome of the enrollment reaches the
            // console through Update, not through the return value.
            EnrollProcess.EnrollFile(file, new ConsoleUpdater());
            return 0;
        }
    }
}
