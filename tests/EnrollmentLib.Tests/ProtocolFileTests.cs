using System;
using System.Text;
using Xunit;

namespace EnrollmentLib.Tests
{
    public class ProtocolFileTests
    {
        static byte[] Json(string json) => Encoding.UTF8.GetBytes(json.Replace('\'', '"'));

        /// <summary>
        /// The request JSON travels base64-encoded after the inlinejson path prefix.
        /// </summary>
        static Uri Inline(string json) => new Uri("zalrenexgen://inlinejson/" + Convert.ToBase64String(Json(json)));

        [Fact]
        public void FromUrlReadsInlineRequestUpToVersion3()
        {
            var file = ProtocolFile.FromURL(Inline("{'version':3,'key':{'type':'EC','curve':'P-256','secure_keystore_only':true},"
                + "'csr':{'subject':'CN=Inline','signature_hash':'SHA384','postback_url':'http://localhost/csr','san':{'dns':['a.example']}},"
                + "'attestation':{'require_attestation':true,'postback_url':'http://localhost/attest'}}"));
            Assert.Equal(3, file.Version);
            Assert.Equal("EC", file.Key.Type);
            Assert.Equal("P-256", file.Key.Curve);
            Assert.True(file.Key.SecureKeystoreOnly);
            Assert.Equal("CN=Inline", file.Csr.Subject);
            Assert.Equal("SHA384", file.Csr.SignatureHash);
            Assert.Equal("http://localhost/csr", file.Csr.PostbackURL);
            Assert.Equal(new[] { "a.example" }, file.Csr.SAN.DNSs);
            Assert.True(file.Attestation.RequireAttestation);
            Assert.Equal("http://localhost/attest", file.Attestation.PostbackURL);

            // The same version 4 request throws from FromFile but gives null from FromURL.
            Assert.Throws<Exception>(() => ProtocolFile.FromFile(Json("{'version':4,'csr':{}}")));
            Assert.Null(ProtocolFile.FromURL(Inline("{'version':4,'csr':{}}")));
        }

        [Fact]
        public void FromFileFillsDefaultsAndVersion2ZeroesRetries()
        {
            var file = ProtocolFile.FromFile(Json("{'version':2,'key':{'type':'RSA','length':2048}}"));
            Assert.Equal("DER", file.Csr.PostbackFormat);
            Assert.Empty(file.Csr.SAN.DNSs);
            Assert.Empty(file.Csr.SAN.Emails);
            Assert.Empty(file.Csr.SAN.IPs);
            Assert.Empty(file.Csr.SAN.URIs);
            Assert.NotNull(file.Certificate);

            const string certificate = "'certificate':{'download_url':'http://localhost/dl','retry_period':7,'retry_attempts':4}}";
            file = ProtocolFile.FromFile(Json("{'version':2," + certificate));
            // A version 2 request ignores the certificate block entirely: the download URL is "",
            // and the retry period and retry attempts are both 0.
            Assert.Equal(("", 0, 0), (file.Certificate.DownloadURL, file.Certificate.RetryPeriod, file.Certificate.RetryAttempts));
            file = ProtocolFile.FromFile(Json("{'version':3," + certificate));
            Assert.Equal(("http://localhost/dl", 7, 4), (file.Certificate.DownloadURL, file.Certificate.RetryPeriod, file.Certificate.RetryAttempts));
        }

        [Fact]
        public void FromUrlDownloadsRequestFromServer()
        {
            var url = new Uri(TestServer.BaseUrl.Replace("http", "zalrenexgen") + "requests/enroll.json");
            var file = ProtocolFile.FromURL(url);
            Assert.Equal(2, file.Version);
            Assert.Equal("RSA", file.Key.Type);
            Assert.Equal(2048u, file.Key.Length);
            Assert.Equal("CN=Example Device, O=Example", file.Csr.Subject);
            Assert.Equal(TestServer.BaseUrl + "csr", file.Csr.PostbackURL);
            Assert.Equal("PEM", file.Csr.PostbackFormat);

            Assert.Null(ProtocolFile.FromURL(new Uri(TestServer.BaseUrl.Replace("http", "zalrenexgen") + "requests/unknown.json")));
        }

        /// <summary>
        /// When no hash is named, signature_hash defaults to "ANY".
        /// </summary>
        static CSRProperties Properties(string key, string signatureHash = "ANY") =>
            ProtocolFile.FromFile(Json("{'version':2,'key':" + key + ",'csr':{'signature_hash':'" + signatureHash + "','subject':'CN=Props'}}")).GetCSRProperties();

        [Fact]
        public void CsrPropertiesFollowKeyAndStorage()
        {
            var rsa = Properties("{'type':'RSA','length':3072}");
            // With "ANY", a 3072-bit RSA key is expected to get SHA384.
            Assert.Equal(("RSA", 3072u, "SHA384", "CN=Props"), (rsa.KeyAlgorithmName, rsa.KeySize, rsa.HashAlgorithmName, rsa.Subject));
            var ec = Properties("{'type':'EC','curve':'P-384'}");
            // Curve P-384 is expected to map to ECDSA384 with SHA384.
            Assert.Equal(("ECDSA384", "SHA384"), (ec.KeyAlgorithmName, ec.HashAlgorithmName));
            Assert.Equal("SHA512", Properties("{'type':'RSA','length':2048}", "SHA512").HashAlgorithmName);

            var tpm = Properties("{'type':'RSA','length':4096,'secure_keystore_only':true}");
            // A secure-keystore request moves to the platform provider. The requested 4096-bit key
            // comes back as 2048 bits with SHA256.
            Assert.Equal(("Microsoft Platform Crypto Provider", 2048u, "SHA256"), (tpm.KeyStorageProviderName, tpm.KeySize, tpm.HashAlgorithmName));

            // An unknown key type throws rather than falling back to a default.
            Assert.Throws<Exception>(() => Properties("{'type':'DSA','length':2048}"));
        }
    }
}
