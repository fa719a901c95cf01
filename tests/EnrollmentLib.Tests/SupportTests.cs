using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace EnrollmentLib.Tests
{
    public class SupportTests
    {
        [Fact]
        public void PemBlocksDecodeInOrder()
        {
            const string two = "-----BEGIN CERTIFICATE-----\nAQID\n-----END CERTIFICATE-----\n-----BEGIN PRIVATE KEY-----\nBAU=\n-----END PRIVATE KEY-----\n";
            var blocks = PemHandler.GetRawContents(two);
            Assert.Equal(new[] { new byte[] { 1, 2, 3 }, new byte[] { 4, 5 } }, blocks);

            var partial = PemHandler.GetRawContents(two + "-----BEGIN CERTIFICATE-----\nBgc=\n");
            Assert.Equal(2, partial.Count);

            Assert.Null(PemHandler.GetRawContents("-----BEGIN CERTIFICATE-----\n!!notbase64!!\n-----END CERTIFICATE-----"));
        }

        static X509Certificate2 Issue(string subject, X509Certificate2 issuer, RSA key)
        {
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(issuer == null || subject.Contains("CA"), false, 0, true));
            var now = DateTimeOffset.UtcNow;
            return issuer == null
                ? request.CreateSelfSigned(now.AddDays(-1), now.AddDays(2))
                : request.Create(issuer, now.AddHours(-1), issuer.NotAfter.AddHours(-1), new byte[] { 1, 2, 3, 4 });
        }

        [Fact]
        public void InstallPutsIntermediateAndRootIntoUserStores()
        {
            using var rootKey = RSA.Create(2048);
            using var intermediateKey = RSA.Create(2048);
            using var leafKey = RSA.Create(2048);
            var root = Issue("CN=Test Install Root", null, rootKey);
            var intermediate = Issue("CN=Test Install CA", root, intermediateKey).CopyWithPrivateKey(intermediateKey);
            var leaf = Issue("CN=Test Install Leaf", intermediate, leafKey);
            var updater = new RecordingUpdater();

            Utils.InstallCertChainCAs(new() { leaf.RawData, intermediate.RawData, root.RawData }, updater);

            using var caStore = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            using var rootStore = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            caStore.Open(OpenFlags.ReadWrite);
            rootStore.Open(OpenFlags.ReadWrite);
            try
            {
                Assert.Contains(caStore.Certificates.Cast<X509Certificate2>(), c => c.Thumbprint == intermediate.Thumbprint);
                Assert.Contains(rootStore.Certificates.Cast<X509Certificate2>(), c => c.Thumbprint == root.Thumbprint);
                Assert.DoesNotContain(caStore.Certificates.Cast<X509Certificate2>(), c => c.Thumbprint == root.Thumbprint || c.Thumbprint == leaf.Thumbprint);
                Assert.Contains(updater.Updates, u => u.Message.Contains(root.Subject));
                Assert.Contains(updater.Updates, u => u.Message.Contains(root.Thumbprint));
            }
            finally
            {
                caStore.Remove(intermediate);
                rootStore.Remove(root);
            }
        }

        [Fact]
        public void CheckStatusSortsNCryptAndWin32Codes()
        {
            Assert.True(Native.CheckStatus(0));
            Assert.False(Native.CheckStatus(0x80090030));
            Assert.Equal(unchecked((int)0x80090016), Assert.ThrowsAny<Exception>(() => Native.CheckStatus(0x80090016)).HResult);
            Assert.Equal(unchecked((int)0x80070005), Assert.ThrowsAny<Exception>(() => Native.CheckStatus(5)).HResult);
        }
    }
}
