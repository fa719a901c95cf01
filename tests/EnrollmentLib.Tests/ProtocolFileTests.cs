using System;
using Xunit;

namespace EnrollmentLib.Tests
{
    public class ProtocolFileTests
    {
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
    }
}
