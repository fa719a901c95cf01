using System.Security.Cryptography.X509Certificates;

namespace EnrollmentLib
{
	class SecureStorageEnrollmentProvider : EnrollmentProcessor
	{
		NCryptKeyActivator store;
		public SecureStorageEnrollmentProvider()
		{
			store = new NCryptKeyActivator();
		}

		public byte[] GenerateCSR(ProtocolFile file)
		{
			string keyName = MakeKeyName(file.Csr.Subject);

			// Can't do attestation at all as we can't serialize any of the key information
			if (file.Attestation.RequireAttestation)
			{
				return null;
			}
			
			// Get the key info
			byte[] publicKey = store.GenerateKey(keyName);

			// Build the CSR
			DelaySignedCSR delaySignedCSR = new DelaySignedCSR(
				file.Csr.Subject,
				new AttestedKeyInfo {
					PublicKey = publicKey
				}
			);
			// Get the content to be signed
			byte[] unsignedCSR = delaySignedCSR.GetUnsigned();

			// Sign it and give it back
			byte[] signature = store.GetSignature(
				keyName,
				unsignedCSR
			);
			return delaySignedCSR.ApplySignature(signature);
		}

		public string GetKeyName(string subject)
		{
			return MakeKeyName(subject);
		}

		private string MakeKeyName(X509Certificate2 cert)
		{
			return MakeKeyName(cert.Subject.ToString());
		}

		private string MakeKeyName(string subject)
		{
			return "Zalrenex Cert Key:" + subject;
		}
	}
}
