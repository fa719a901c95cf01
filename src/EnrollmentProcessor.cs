/*
 * Contract for building CSR bytes from a ProtocolFile and naming keys.
 */
namespace EnrollmentLib
{
	interface EnrollmentProcessor
	{
		byte[] GenerateCSR(ProtocolFile file);
		string GetKeyName(string subject);
	}
}
