/*
 * Sends a CSR to the enrollment server, gets the issued certificate back, and installs the chain's
 * CA certificates into the current user's stores. PostCsr encodes the CSR in the protocol file's
 * postback format and POSTs it. When a file of version 3 or later gets a 202 Accepted, PostCsr
 * passes it to GetDelayedCertificate, which polls until it stops receiving 204 No Content. Error
 * bodies from the download endpoint are read as JSON through DownloadError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace EnrollmentLib
{
	public static class Utils
	{
		private class DownloadError
		{
			[JsonProperty("error")]
			public string Error;

			/// <summary>
			/// Returns the JSON "error" field, or null when the bytes don't parse or the field is
			/// absent.
			/// </summary>
			public static string FromJSONBytes(byte[] bytes)
			{
				try
				{
					return JsonConvert.DeserializeObject<DownloadError>(System.Text.Encoding.UTF8.GetString(bytes)).Error;
				}
				catch (Exception)
				{
				}
				return null;
			}
		}

		public static void InstallCertChainCAs(List<byte[]> certChain, EnrollmentUpdater updater)
		{
			X509Store chainStore;
			X509Store rootStore;

			// If there's an intermediate CA chain
			if (certChain.Count > 2)
			{
				// Go through the middle ones and put them in the CA store
				chainStore = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
				chainStore.Open(OpenFlags.ReadWrite);
				// Index 0 is treated as the leaf and is never installed, as is the last entry; a
				// four-entry chain adds entries 1 and 2 as intermediates.
				for (int i = 1; i < certChain.Count - 1; i++)
				{
					X509Certificate2 cert = new X509Certificate2(certChain[i]);
					chainStore.Add(cert);
				}
				chainStore.Close();
			}

			// If there's a root cert
			if (certChain.Count > 1)
			{
				// The last entry is taken as the root, so a chain with a single entry installs
				// nothing.
				X509Certificate2 cert = new X509Certificate2(certChain[certChain.Count - 1]);

				updater.Update(String.Format("Installing root certificate {0} to user trusted root store if required.", cert.Subject), success: false);
				updater.Update(String.Format("   Thumbprint: {0}", cert.Thumbprint), success: false);

				rootStore = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
				rootStore.Open(OpenFlags.ReadWrite);
				rootStore.Add(cert);
				rootStore.Close();
			}
		}

		// Submits the CSR and returns the issued certificate, or null if none was delivered
		public static byte[] PostCsr(ProtocolFile file, EnrollmentUpdater updater, byte[] csr)
		{
			string b64CSR = Convert.ToBase64String(csr);

			WebRequest req = WebRequest.CreateHttp(file.Csr.PostbackURL);

			byte[] postData;
			// The match ignores case; null, "der" or any unrecognised format sends the raw DER
			// bytes.
			switch ((file.Csr.PostbackFormat ?? "").ToLower())
			{
				case "base64":
					req.Headers.Add("Content-Transfer-Encoding", "base64");
					postData = Encoding.UTF8.GetBytes(b64CSR);
					break;

				case "pem":
					// The PEM body is the whole base64 string on one line, with no 64-character
					// wrapping.
					postData = Encoding.UTF8.GetBytes("-----BEGIN CERTIFICATE REQUEST-----\n" + b64CSR + "\n-----END CERTIFICATE REQUEST-----");
					break;

				case "der":
				default:
					postData = csr;
					break;
			}

			updater.Update("Submitting CSR to enrollment server");

			// The content type is application/pkcs10 for every format, including base64 and PEM.
			req.ContentType = "application/pkcs10";
			req.Method = "POST";
			req.ContentLength = postData.Length;

			Stream reqStream = req.GetRequestStream();
			reqStream.Write(postData, 0, postData.Length);
			reqStream.Close();

			HttpWebResponse resp = (HttpWebResponse)req.GetResponse();

			// If it's a 202 Accepted, try pulling from the download url
			if (file.Version >= 3 && resp.StatusCode == HttpStatusCode.Accepted) {
				using (HttpWebResponse accepted = resp)
				{
					// The accepted response is disposed once polling returns, and resp then holds
					// the polling response.
					resp = Utils.GetDelayedCertificate(file, updater, accepted);
				}
			}

			// If the signature is deferred, the server may respond other ways
			using (resp)
			{
				// Any status other than 200, such as 204 or an unpolled 202, returns null.
				if (resp.StatusCode == HttpStatusCode.OK)
				{
					return BytesFromStream(resp.GetResponseStream());
				}
			}

			// No certificate delivered
			return null;
		}

		// Polls the download URL until the certificate is issued and returns the 200 OK response.
		public static HttpWebResponse GetDelayedCertificate(ProtocolFile file, EnrollmentUpdater updater, HttpWebResponse originalResponse) {
			updater.Update("Waiting for server to issue certificate");

			int retryAttempts = file.Certificate.RetryAttempts;
			int retryPeriod = file.Certificate.RetryPeriod;
			// Falls back to the postback URL when empty; the response headers below override the
			// file's values.
			string downloadURI = String.IsNullOrEmpty(file.Certificate.DownloadURL) ? file.Csr.PostbackURL : file.Certificate.DownloadURL;

			// Check for headers
			if (!String.IsNullOrEmpty(originalResponse.Headers["download_url"]))
			{
				downloadURI = originalResponse.Headers["download_url"];
			}
			if (!String.IsNullOrEmpty(originalResponse.Headers["retry_period"]))
			{
				// An unparseable header keeps the file's value.
				retryPeriod = Int32.TryParse(originalResponse.Headers["retry_period"], out int headerPeriod) ? headerPeriod : retryPeriod;
			}
			if (!String.IsNullOrEmpty(originalResponse.Headers["retry_attempts"]))
			{
				retryAttempts = Int32.TryParse(originalResponse.Headers["retry_attempts"], out int headerAttempts) ? headerAttempts : retryAttempts;
			}

			// Do initial 200 response check
			Thread.Sleep(retryPeriod * 1000);
			HttpWebRequest req = WebRequest.CreateHttp(downloadURI);
			req.Method = "GET";
			HttpWebResponse resp = (HttpWebResponse)req.GetResponse();

			int attempts = 0;
			// Only 204 means not ready yet; each retry closes the previous response before
			// sleeping.
			while (resp.StatusCode == HttpStatusCode.NoContent && attempts < retryAttempts) {
				attempts += 1;
				resp.Close();
				Thread.Sleep(retryPeriod * 1000);
				req = WebRequest.CreateHttp(downloadURI);
				req.Method = "GET";
				resp = (HttpWebResponse)req.GetResponse();
			}

			// Check for failure to pickup
			if (resp.StatusCode == HttpStatusCode.NoContent && attempts >= retryAttempts) {
				// The count excludes the first GET, so the defaults report 12 after 13 requests.
				throw new Exception(string.Format("Could not download certificate from server after {0} attempts", attempts));
			}

			// Check for failure to issue
			if (resp.StatusCode != HttpStatusCode.OK)
			{
				Stream s = resp.GetResponseStream();
				string err = "Failed to download certificate";
				if (s != null)
				{
					err = DownloadError.FromJSONBytes(BytesFromStream(s)) ?? err;
				}
				throw new Exception(err);
			}

			// The caller must dispose this response, as PostCsr does.
			return resp;
		}

		/// <summary>
		/// Reads the source to its end into a new array without closing the source.
		/// </summary>
		private static byte[] BytesFromStream(Stream s)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				s.CopyTo(ms);
				return ms.ToArray();
			}
		}
	}
}
