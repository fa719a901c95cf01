using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace EnrollmentLib
{
	/// <summary>
	/// Mirrors the protocol JSON. Fields absent from the JSON keep their C# defaults until FromFile
	/// fills them in.
	/// </summary>
	public class ProtocolFile
	{
		/// <summary>
		/// FromURL strips exactly this many characters, so an inline URL must start with this exact
		/// text before the Base64 payload.
		/// </summary>
		private const string InlineJSONUrlPrefix = "zalrenexgen://inlinejson/";

		// JSON encoded request for an enrollment agent
		public class KeyInfo
		{
			[JsonProperty("secure_keystore_only")]
			public bool SecureKeystoreOnly;
			[JsonProperty("type")]
			public string Type;
			[JsonProperty("length")]
			public uint? Length;
			[JsonProperty("curve")]
			public string Curve;
		}
		public class AttestationInfo
		{
			[JsonProperty("require_attestation")]
			public bool RequireAttestation;
			[JsonProperty("postback_url")]
			public string PostbackURL;
		}
		public class CsrInfo
		{
			[JsonProperty("signature_hash")]
			public string SignatureHash;
			[JsonProperty("postback_url")]
			public string PostbackURL;
			[JsonProperty("subject")]
			public string Subject;
			[JsonProperty("postback_format")]
			public string PostbackFormat;
			[JsonProperty("san")]
			public SANInfo SAN;
		}

		public class SANInfo
		{
			[JsonProperty("emails")]
			public string[] Emails;
			[JsonProperty("dns")]
			public string[] DNSs;
			[JsonProperty("ips")]
			public string[] IPs;
			[JsonProperty("uris")]
			public string[] URIs;
		}

		/// <summary>
		/// These defaults last only for version 3 files; FromFile zeroes them for older versions.
		/// </summary>
		public class CertificateInfo
		{
			[JsonProperty("download_url")]
			public string DownloadURL = "";
			[JsonProperty("retry_period")]
			public int RetryPeriod = 5;
			[JsonProperty("retry_attempts")]
			public int RetryAttempts = 12;
		}

		[JsonProperty("version")]
		public int Version;
		[JsonProperty("key")]
		public KeyInfo Key;
		[JsonProperty("csr")]
		public CsrInfo Csr;
		[JsonProperty("attestation")]
		public AttestationInfo Attestation;
		[JsonProperty("certificate")]
		public CertificateInfo Certificate;

		// Returns a ProtocolFile, or null if it could not be loaded.
		public static ProtocolFile FromURL(Uri url)
		{
			ProtocolFile pf = null;

			// Any failure returns null instead of throwing: bad Base64, a failed download, bad
			// JSON or the version check in FromFile.
			try
			{
				// In the inline form the Base64 JSON follows the prefix. Any other host is fetched
				// over HTTP with the scheme swapped.
				if (url.Host == "inlinejson")
				{
					// Note: I couldn't figure out how to get this in a developer friendly format without
					// UrlEncoding / Base64 encoding. If you have any ideas please let us know and we'll clean this up.
					pf = FromFile(Convert.FromBase64String(url.AbsoluteUri.Remove(0, ProtocolFile.InlineJSONUrlPrefix.Length)));
				}
				else
				{
					string realUrl = url.AbsoluteUri.Replace("zalrenexgen", "http");
					pf = FromFile(new WebClient().DownloadData(realUrl));
				}
			}
			catch (Exception)
			{
			}

			return pf;
		}

		// Parses a ProtocolFile and fills in the defaults.
		public static ProtocolFile FromFile(byte[] fileBytes)
		{
			// A missing "version" leaves Version at 0, which takes the pre-v3 defaults below.
			ProtocolFile pf = JsonConvert.DeserializeObject<ProtocolFile>(Encoding.UTF8.GetString(fileBytes));

			// MarshalAs/UnmanagedType.AsAny does not handle nulls
			if(pf.Csr == null) {
				pf.Csr = new CsrInfo();
			}
			if(pf.Csr.SAN == null) {
				pf.Csr.SAN = new SANInfo();
			}
			if (pf.Csr.SAN.DNSs == null) {
				pf.Csr.SAN.DNSs = new string[0];
			}
			if (pf.Csr.SAN.Emails == null) {
				pf.Csr.SAN.Emails = new string[0];
			}
			if (pf.Csr.SAN.IPs == null) {
				pf.Csr.SAN.IPs = new string[0];
			}
			if (pf.Csr.SAN.URIs == null) {
				pf.Csr.SAN.URIs = new string[0];
			}

			// Empty counts as unset. PostCsr sends raw DER for this value.
			if (String.IsNullOrEmpty(pf.Csr.PostbackFormat)) {
				pf.Csr.PostbackFormat = "DER";
			}

			if (pf.Certificate == null) {
				pf.Certificate = new CertificateInfo();
			}

			// Some version-specific defaults
			if (pf.Version < 3)
			{
				pf.Certificate.DownloadURL = "";
				pf.Certificate.RetryAttempts = 0;
				pf.Certificate.RetryPeriod = 0;
			}

			// Error out if it's a newer version
			if (pf.Version > 3) {
				throw new Exception("Unsupported protocol version. The maximum supported protocol version of this client is v3.");
			}

			return pf;
		}

		/// <summary>
		/// Call only on a FromFile result, since Key must be set and Csr must be non-null.
		/// Precedence is type defaults, then SignatureHash, then the secure-keystore overrides.
		/// </summary>
		public CSRProperties GetCSRProperties()
		{
			CSRProperties csrProperties = new CSRProperties();

			// Set the algorithm defaults to match the key type and key size - Crypto APIs interpret null as effectively "ANY".
			// Based on https://www.keylength.com/en/compare/
			switch (this.Key.Type)
			{
				case "RSA":
					csrProperties.KeyAlgorithmName = "RSA";
					// Throws InvalidOperationException when the file gives no length.
					csrProperties.KeySize = this.Key.Length.Value;

					// Other sizes, such as 2048, leave the hash null.
					switch(csrProperties.KeySize)
					{
						case 3072:
							csrProperties.HashAlgorithmName = "SHA384";
							break;
						case 4096:
							csrProperties.HashAlgorithmName = "SHA512";
							break;
						case 8192:
							csrProperties.HashAlgorithmName = "SHA512"; // https://www.keylength.com/en/8/
							break;
					}
					break;

				case "EC":
					// An unlisted curve leaves both names null.
					switch (this.Key.Curve)
					{
						case "P-256":
							csrProperties.KeyAlgorithmName = "ECDSA256";
							csrProperties.HashAlgorithmName = "SHA256";
							break;

						case "P-384":
							csrProperties.KeyAlgorithmName = "ECDSA384";
							csrProperties.HashAlgorithmName = "SHA384";
							break;

						case "P-521":
							csrProperties.KeyAlgorithmName = "ECDSA521";
							csrProperties.HashAlgorithmName = "SHA512";
							break;
					}
					break;

				default:
					// Also reached when Key.Type is null. Matching is case-sensitive.
					throw new Exception("Unknown key type in protocol file: " + this.Key.Type);
			}

			// If the protocol file has specified something other than ANY
			if (this.Csr.SignatureHash != null && this.Csr.SignatureHash != "ANY")
			{
				csrProperties.HashAlgorithmName = this.Csr.SignatureHash;
			}

			// Set the algorithm info for the enrollment agent.
			if (this.Key.SecureKeystoreOnly)
			{
				// NCrypt KSP requires SHA256-based signatures
				csrProperties.KeyStorageProviderName = "Microsoft Platform Crypto Provider";
				// Overrides any hash chosen above, including an explicit SignatureHash.
				csrProperties.HashAlgorithmName = "SHA256";

				// The microsoft TPM provider only supports RSA-2048 or ECDSA-P256 keys for now.
				// This matches that protocol constraint
				if (csrProperties.KeyAlgorithmName == "RSA")
				{
					csrProperties.KeySize = 2048;
				}
				else
				{
					// Every non-RSA key, whatever curve was requested, ends up with this algorithm
					// name.
					csrProperties.KeyAlgorithmName = "ECDSAP256";
				}
			}

			// Set the subject
			if (!String.IsNullOrEmpty(this.Csr.Subject))
			{
				// Left null otherwise, including for an empty subject.
				csrProperties.Subject = this.Csr.Subject;
			}

			// Set the SANs
			csrProperties.SAN = this.Csr.SAN;

			return csrProperties;
		}
	}
}
