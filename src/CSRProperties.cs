/*
 * Carries the key algorithm, size, signature hash, storage provider, subject and SANs that
 * ProtocolFile.GetCSRProperties picks; its setters are internal to the assembly.
 */
namespace EnrollmentLib
{
	public class CSRProperties
	{
		public string KeyAlgorithmName
		{
			get;
			internal set;
		}

		public uint KeySize
		{
			get;
			internal set;
		}

		public string HashAlgorithmName
		{
			get;
			internal set;
		}

		public string KeyStorageProviderName
		{
			get;
			internal set;
		}

		// Optional
		public string Subject
		{
			get;
			internal set;
		}

		public ProtocolFile.SANInfo SAN
		{
			get;
			internal set;
		}
	}
}
