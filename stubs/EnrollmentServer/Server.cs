// Stand-in for the enrollment server and the attestation server that EnrollmentLib talks to: a
// small HttpListener service bound to 127.0.0.1 with a root and an intermediate CA made at start.
// It serves request files, issues certificates for CSRs whose signatures (and, when present,
// attestation extensions) check out, defers issuance on request, and answers TPM attestation with
// an activation challenge.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Pkcs;

namespace EnrollmentServer
{
    public class Server : IDisposable
    {
        const string AttestationOid = "1.3.6.1.4.1.6449.55555.";

        readonly HttpListener listener = new HttpListener();
        readonly X509Certificate2 root, intermediate;
        // An activation secret handed out (base64) -> the SubjectPublicKeyInfo of its AIK.
        readonly ConcurrentDictionary<string, byte[]> secrets = new ConcurrentDictionary<string, byte[]>();
        readonly ConcurrentDictionary<string, Deferred> deferred = new ConcurrentDictionary<string, Deferred>();

        class Deferred { public byte[] Chain; public int Polls; }

        public string BaseUrl { get; }

        public static void Main(string[] args)
        {
            using var server = new Server(args.Length > 0 ? args[0] : "http://127.0.0.1:8480/");
            Console.WriteLine("Enrollment server stand-in listening on " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }

        public Server(string baseUrl)
        {
            BaseUrl = baseUrl;
            var now = DateTimeOffset.UtcNow;
            using (var rootKey = RSA.Create(2048))
            {
                root = CaRequest("CN=Stand-in Root CA", rootKey).CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
            }
            using (var intermediateKey = RSA.Create(2048))
            using (var issued = CaRequest("CN=Stand-in Intermediate CA", intermediateKey).Create(root, now.AddDays(-1), now.AddYears(5), Serial()))
            {
                intermediate = issued.CopyWithPrivateKey(intermediateKey);
            }
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Task.Run(Listen);
        }

        static CertificateRequest CaRequest(string subject, RSA key)
        {
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            return request;
        }

        static byte[] Serial() => RandomNumberGenerator.GetBytes(16);

        async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string path = request.Url.AbsolutePath;
            byte[] body = null;
            try
            {
                if (request.HttpMethod == "GET" && path.StartsWith("/requests/"))
                {
                    string file = Path.Combine(AppContext.BaseDirectory, "requests", path.Substring("/requests/".Length));
                    if (File.Exists(file))
                        body = Encoding.UTF8.GetBytes(File.ReadAllText(file).Replace("{server}", BaseUrl));
                    else
                        response.StatusCode = 404;
                }
                else if (request.HttpMethod == "POST" && path == "/csr")
                {
                    body = Issue(ReadCsr(request));
                }
                else if (request.HttpMethod == "POST" && path == "/deferred")
                {
                    string id = Guid.NewGuid().ToString("N");
                    deferred[id] = new Deferred { Chain = Issue(ReadCsr(request)), Polls = int.Parse(request.QueryString["polls"] ?? "1") };
                    response.StatusCode = 202;
                    response.Headers["download_url"] = BaseUrl + "download/" + id;
                    response.Headers["retry_period"] = "1";
                    response.Headers["retry_attempts"] = "3";
                }
                else if (request.HttpMethod == "GET" && path.StartsWith("/download/")
                    && deferred.TryGetValue(path.Substring("/download/".Length), out var pending))
                {
                    if (Interlocked.Decrement(ref pending.Polls) >= 0)
                        response.StatusCode = 204;
                    else
                        body = pending.Chain;
                }
                else if (request.HttpMethod == "POST" && path == "/attest")
                {
                    body = Attest(ReadBody(request));
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
            catch (Exception e)
            {
                response.StatusCode = 403;
                body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { error = e.Message }));
            }
            if (body != null)
                response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        static byte[] ReadBody(HttpListenerRequest request)
        {
            using var ms = new MemoryStream();
            request.InputStream.CopyTo(ms);
            return ms.ToArray();
        }

        // The CSR arrives as DER, as base64 (Content-Transfer-Encoding: base64) or as PEM.
        static byte[] ReadCsr(HttpListenerRequest request)
        {
            byte[] body = ReadBody(request);
            string text = Encoding.ASCII.GetString(body);
            if (string.Equals(request.Headers["Content-Transfer-Encoding"], "base64", StringComparison.OrdinalIgnoreCase))
                return Convert.FromBase64String(text);
            if (text.StartsWith("-----BEGIN "))
                return Convert.FromBase64String(string.Concat(text.Split('\n').Where(line => !line.StartsWith("-----"))));
            return body;
        }

        // Issues a certificate for the CSR's subject and key, signed by the intermediate, and
        // answers the PEM chain: the certificate, the intermediate, the root.
        byte[] Issue(byte[] der)
        {
            var csr = new Pkcs10CertificationRequest(der);
            if (!csr.Verify())
                throw new Exception("The CSR's signature does not verify");
            var info = csr.GetCertificationRequestInfo();
            byte[] spki = info.SubjectPublicKeyInfo.GetDerEncoded();
            var extensions = csr.GetRequestedExtensions();
            if (extensions?.GetExtension(new DerObjectIdentifier(AttestationOid + "1")) != null)
                CheckAttestation(extensions, spki);

            var publicKey = PublicKey.CreateFromSubjectPublicKeyInfo(spki, out _);
            var request = new CertificateRequest(new X500DistinguishedName(info.Subject.GetDerEncoded()), publicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var now = DateTimeOffset.UtcNow;
            using var issued = request.Create(intermediate, now.AddMinutes(-5), now.AddYears(1), Serial());
            return Encoding.ASCII.GetBytes(string.Join("\n", issued.ExportCertificatePem(), intermediate.ExportCertificatePem(), root.ExportCertificatePem()) + "\n");
        }

        // .1 must be a secret handed out by /attest, .3 that secret's AIK's signature over .2, and
        // .2 must start with SHA-256 of the CSR's SubjectPublicKeyInfo.
        void CheckAttestation(Org.BouncyCastle.Asn1.X509.X509Extensions extensions, byte[] spki)
        {
            byte[] Octets(string n) => (extensions.GetExtension(new DerObjectIdentifier(AttestationOid + n))
                ?? throw new Exception("Missing attestation extension " + n)).Value.GetOctets();
            byte[] secret = Octets("1"), attestation = Octets("2"), signature = Octets("3");

            if (!secrets.TryRemove(Convert.ToBase64String(secret), out byte[] aikSpki))
                throw new Exception("Unknown activation secret");
            using var aik = RSA.Create();
            aik.ImportSubjectPublicKeyInfo(aikSpki, out _);
            if (!aik.VerifyData(attestation, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new Exception("The attestation is not signed by the AIK");
            if (attestation.Length < 32 || !attestation.AsSpan(0, 32).SequenceEqual(SHA256.HashData(spki)))
                throw new Exception("The attestation is not of the CSR's key");
        }

        // Checks the AIK's creation signature and the EK certificate, then answers an activation
        // challenge: a fresh secret that only the EK can decrypt, bound to the AIK.
        byte[] Attest(byte[] json)
        {
            var tpm = JsonDocument.Parse(json).RootElement;
            byte[] Field(string name) => tpm.GetProperty(name).GetBytesFromBase64();
            byte[] aikPub = Field("aik_pub_bytes"), ekPub = Field("ek_pub_bytes");

            using var aik = RSA.Create();
            aik.ImportSubjectPublicKeyInfo(aikPub, out _);
            if (!aik.VerifyData(Field("aik_creation_attestation"), Field("aik_creation_signature"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new Exception("The AIK's creation signature does not verify");
            using var ekCert = X509CertificateLoader.LoadCertificate(Field("ek_cert"));
            if (!ekCert.PublicKey.ExportSubjectPublicKeyInfo().SequenceEqual(ekPub))
                throw new Exception("The EK certificate is not of the EK");

            byte[] secret = RandomNumberGenerator.GetBytes(32);
            secrets[Convert.ToBase64String(secret)] = aikPub;
            using var ek = RSA.Create();
            ek.ImportSubjectPublicKeyInfo(ekPub, out _);
            return JsonSerializer.SerializeToUtf8Bytes(new
            {
                credentials = Tpm2b(SHA256.HashData(aikPub)),
                encrypted_secret = Tpm2b(ek.Encrypt(secret, RSAEncryptionPadding.OaepSHA256)),
            });
        }

        static byte[] Tpm2b(byte[] data)
        {
            var result = new byte[data.Length + 2];
            result[0] = (byte)(data.Length >> 8);
            result[1] = (byte)data.Length;
            data.CopyTo(result, 2);
            return result;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
