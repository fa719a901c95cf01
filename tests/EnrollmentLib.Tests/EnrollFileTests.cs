using Org.BouncyCastle.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace EnrollmentLib.Tests
{
    public class EnrollFileTests
    {
        static ProtocolFile Request(string json) => ProtocolFile.FromFile(Encoding.UTF8.GetBytes(json));

        [Fact]
        public void WithoutPostbackShowsCsrSignedInTpm()
        {
            var updater = new RecordingUpdater();
            EnrollProcess.EnrollFile(Request("{\"version\":2,\"key\":{\"type\":\"RSA\",\"length\":2048},\"csr\":{\"subject\":\"CN=Test Device, O=Example\"}}"), updater);

            Assert.Equal(("Done", true, null), updater.Last);
            // The CSR carries an empty extension request, which .NET's LoadSigningRequest refuses,
            // so BouncyCastle checks its signature.
            var csr = new Pkcs10CertificationRequest(System.Convert.FromBase64String(updater.Updates[updater.Updates.Count - 2].Message));
            Assert.True(csr.Verify());
            Assert.Equal("CN=Test Device, O=Example", new X500DistinguishedName(csr.GetCertificationRequestInfo().Subject.GetDerEncoded()).Name);

            // A subject that is not a distinguished name is reported, not thrown.
            updater = new RecordingUpdater();
            EnrollProcess.EnrollFile(Request("{\"version\":2,\"key\":{\"type\":\"RSA\",\"length\":2048},\"csr\":{\"subject\":\"Test Device\"}}"), updater);
            Assert.Equal("Enrollment Exception", updater.Last.Message);
            Assert.False(updater.Last.Success);
            Assert.NotNull(updater.Last.Exception);
        }
    }
}
