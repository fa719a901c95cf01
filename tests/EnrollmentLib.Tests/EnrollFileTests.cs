using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Pkcs;
using Xunit;

namespace EnrollmentLib.Tests
{
    public class EnrollFileTests
    {
        /// <summary>
        /// Single quotes are swapped for double quotes, so an apostrophe inside a test value would
        /// also turn into a quote.
        /// </summary>
        static ProtocolFile Request(string json) => ProtocolFile.FromFile(Encoding.UTF8.GetBytes(json.Replace('\'', '"')));

        static ProtocolFile PostbackRequest(int version, string subject, string path, string format) => Request(
            "{'version':" + version + ",'key':{'type':'RSA','length':2048},'csr':{'subject':'" + subject
            + "','postback_url':'" + TestServer.BaseUrl + path + "','postback_format':'" + format + "'}}");

        [Fact]
        public void WithoutPostbackShowsCsrSignedInTpm()
        {
            var updater = new RecordingUpdater();
            EnrollProcess.EnrollFile(Request("{'version':2,'key':{'type':'RSA','length':2048},'csr':{'subject':'CN=Test Device, O=Example'}}"), updater);

            Assert.Equal(("Done", true, null), updater.Last);
            // The CSR carries an empty extension request, which .NET's LoadSigningRequest refuses,
            // so BouncyCastle checks its signature.
            var csr = new Pkcs10CertificationRequest(System.Convert.FromBase64String(updater.Updates[updater.Updates.Count - 2].Message));
            Assert.True(csr.Verify());
            Assert.Equal("CN=Test Device, O=Example", new X500DistinguishedName(csr.GetCertificationRequestInfo().Subject.GetDerEncoded()).Name);

            // A subject that is not a distinguished name is reported, not thrown.
            updater = new RecordingUpdater();
            EnrollProcess.EnrollFile(Request("{'version':2,'key':{'type':'RSA','length':2048},'csr':{'subject':'Test Device'}}"), updater);
            Assert.Equal("Enrollment Exception", updater.Last.Message);
            Assert.False(updater.Last.Success);
            Assert.NotNull(updater.Last.Exception);
        }

        static void AssertIssued(RecordingUpdater updater, string subject)
        {
            Assert.Equal(("Done", true, null), updater.Last);
            var (chain, keyName) = Assert.Single(updater.Finalized);
            // The chain has three certificates: the leaf, the intermediate and the root, in the
            // order the server returns them.
            Assert.Equal(3, chain.Count);
            Assert.Equal(subject, X509CertificateLoader.LoadCertificate(chain[0]).Subject);
            Assert.Equal("Zalrenex Cert Key:" + subject, keyName);
        }

        [Theory]
        [InlineData("DER")]
        [InlineData("base64")]
        [InlineData("PEM")]
        public void PostbackReturnsIssuedChain(string format)
        {
            var updater = new RecordingUpdater();
            EnrollProcess.EnrollFile(PostbackRequest(2, "CN=Posted Device, O=Example", "csr", format), updater);
            AssertIssued(updater, "CN=Posted Device, O=Example");
        }

        [Fact]
        public void DeferredCertificateArrivesAfterPolling()
        {
            var updater = new RecordingUpdater();
            // With polls=1, the first download gets 204 and the second gets the chain. With
            // polls=10, ten 204s outlast the 3 retry attempts the server announces.
            EnrollProcess.EnrollFile(PostbackRequest(3, "CN=Deferred Device, O=Example", "deferred?polls=1", "PEM"), updater);
            AssertIssued(updater, "CN=Deferred Device, O=Example");

            updater = new RecordingUpdater();
            EnrollProcess.EnrollFile(PostbackRequest(3, "CN=Deferred Device, O=Example", "deferred?polls=10", "PEM"), updater);
            Assert.Equal("Enrollment Exception", updater.Last.Message);
            Assert.Equal("Could not download certificate from server after 3 attempts", updater.Last.Exception.Message);
            Assert.Empty(updater.Finalized);
        }

        [Fact]
        public void AttestedEnrollmentIsIssuedOnlyWithProvenKey()
        {
            var updater = new RecordingUpdater();
            EnrollProcess.EnrollFile(Request("{'version':2,'key':{'type':'RSA','length':2048},'attestation':{'require_attestation':true,'postback_url':'"
                + TestServer.BaseUrl + "attest'},'csr':{'subject':'CN=Attested Device, O=Example','postback_url':'" + TestServer.BaseUrl + "csr','postback_format':'PEM'}}"), updater);
            AssertIssued(updater, "CN=Attested Device, O=Example");

            updater = new RecordingUpdater();
            // Without an attestation postback_url, enrollment is reported as failed and nothing
            // reaches FinalizeCert.
            EnrollProcess.EnrollFile(Request("{'version':2,'key':{'type':'RSA','length':2048},'attestation':{'require_attestation':true},'csr':{'subject':'CN=Attested Device, O=Example','postback_url':'"
                + TestServer.BaseUrl + "csr'}}"), updater);
            Assert.Equal("Attested certificates require CSR and attestation postback URLs", updater.Last.Message);
            Assert.NotNull(updater.Last.Exception);
            Assert.Empty(updater.Finalized);
        }
    }
}
