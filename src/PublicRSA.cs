using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EnrollmentLib
{
	/// <summary>
	/// Encodes an RSA public key as a DER SubjectPublicKeyInfo: SEQUENCE { SEQUENCE { OID, NULL },
	/// BIT STRING { SEQUENCE { modulus, exponent } } }.
	/// </summary>
	class PublicRSA
	{
		/// <summary>
		/// Each nested element is built in its own stream because a DER length must precede content
		/// whose size is known only after writing it.
		/// </summary>
		internal static byte[] ExportPublicKey(RSAParameters parameters)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				BinaryWriter writer = new BinaryWriter(stream);
				// Outer sequence
				writer.Write((byte)0x30);
				using (MemoryStream innerStream = new MemoryStream())
				{
					BinaryWriter innerWriter = new BinaryWriter(innerStream);

					// Algorithm identifier
					innerWriter.Write((byte)0x30);
					// 13 = OID tag and length (2) + 9 OID bytes + NULL tag and length (2).
					EncodeLength(innerWriter, 13);
					innerWriter.Write((byte)0x06);
					byte[] rsaEncryptionOid = new byte[] { 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x01 };
					EncodeLength(innerWriter, rsaEncryptionOid.Length);
					innerWriter.Write(rsaEncryptionOid);

					// The <c>NULL</c> parameter.
					innerWriter.Write((byte)0x05);
					EncodeLength(innerWriter, 0);

					// The public key bit string
					innerWriter.Write((byte)0x03);
					using (MemoryStream bitStringStream = new MemoryStream())
					{
						BinaryWriter bitStringWriter = new BinaryWriter(bitStringStream);
						// Number of unused bits
						bitStringWriter.Write((byte)0x00);
						bitStringWriter.Write((byte)0x30);
						using (MemoryStream paramsStream = new MemoryStream())
						{
							BinaryWriter paramsWriter = new BinaryWriter(paramsStream);
							// The modulus and exponent.
							EncodeIntegerBigEndian(paramsWriter, parameters.Modulus);
							EncodeIntegerBigEndian(paramsWriter, parameters.Exponent);
							int paramsLength = (int)paramsStream.Length;
							EncodeLength(bitStringWriter, paramsLength);
							// GetBuffer returns the whole backing array, which can be longer than
							// the data, so only Length bytes are copied.
							bitStringWriter.Write(paramsStream.GetBuffer(), 0, paramsLength);
						}
						// The bit string length counts the unused-bits byte, the SEQUENCE tag, its
						// length bytes and the integers.
						int bitStringLength = (int)bitStringStream.Length;
						EncodeLength(innerWriter, bitStringLength);
						innerWriter.Write(bitStringStream.GetBuffer(), 0, bitStringLength);
					}
					int innerLength = (int)innerStream.Length;
					EncodeLength(writer, innerLength);
					writer.Write(innerStream.GetBuffer(), 0, innerLength);
				}
				// Copy exactly Length bytes, because the backing array may have spare capacity.
				byte[] result = new byte[stream.Length];
				Buffer.BlockCopy(stream.GetBuffer(), 0, result, 0, result.Length);
				return result;
			}
		}

		/// <summary>
		/// Encodes a DER length.
		/// </summary>
		/// <param name="stream">The stream to write to.</param>
		/// <param name="length">The length of the underlying data stream.</param>
		private static void EncodeLength(BinaryWriter stream, int length)
		{
			// For example, 127 is the single byte 0x7F, while 300 (0x012C) becomes 0x82 0x01 0x2C,
			// where the first byte gives the count of length bytes.
			if (length < 0) throw new ArgumentOutOfRangeException("length", "Length must be non-negative");
			if (length < 0x80)
			{
				// Short form
				stream.Write((byte)length);
				return;
			}
			else
			{
				// Long form
				int temp = length;
				int bytesRequired = 0;
				while(temp > 0)
				{
					temp >>= 8;
					bytesRequired++;
				}
				stream.Write((byte)(bytesRequired | 0x80));
				for(int i = bytesRequired -1; i >= 0; i--)
				{
					stream.Write((byte)(length >> (8 * i) & 0xff));
				}
			}
		}

		/// <summary>
		/// Encode an integer (modulus or exponent)
		/// </summary>
		/// <param name="stream">The stream to write to</param>
		/// <param name="value">The value of the integer</param>
		/// <param name="forceUnsigned">Whether to control the sign manually</param>
		private static void EncodeIntegerBigEndian(BinaryWriter stream, byte[] value, bool forceUnsigned = true)
		{
			// Set the type is integer
			stream.Write((byte)0x02);

			// Count the number of zeros at the start of the value
			int pad = 0;
			// Leading zero bytes are dropped because DER requires the minimal encoding.
			for(int i = 0; i < value.Length; i++)
			{
				if (value[i] != 0) break;
				pad++;
			}

			// If the value is just zeros, encode 0
			if (value.Length - pad == 0)
			{
				// This also covers an empty array; the output is 02 01 00.
				EncodeLength(stream, 1);
				stream.Write((byte)0x00);
				return;
			}

			// If the value is is negative (high bit is 1), and it is forced to be unsigned,
			// the length is one higher and we add a 0x00 padding byte at the front
			if (forceUnsigned && value[pad] > 0x7F)
			{
				// DER integers are signed, so a set high bit needs a 0x00 prefix to stay positive.
				// For example, a 256-byte modulus starting above 0x7F gets length 257 (0x82 0x01
				// 0x01) and then 0x00.
				EncodeLength(stream, value.Length - pad + 1);
				stream.Write((byte)0x00);
			}
			else
			{
				// For example, exponent 01 00 01 is written as 02 03 01 00 01.
				EncodeLength(stream, value.Length - pad);
			}

			// Write the value bytes after the leading zeroes
			for (int i = pad; i < value.Length; i++)
			{
				stream.Write(value[i]);
			}
		}
	}
}
