/*
 * Wraps a handle to an NCrypt storage provider together with the TpmAtt helper calls. These calls
 * create an AIK, activate it with a server challenge, create a new key and attest it with the AIK,
 * read the EK certificate, and sign hashes. Every instance method shares the provider handle
 * opened in the constructor, which is freed by Dispose or, failing that, by the finalizer. Native
 * calls write into fixed-size buffers, and each result is then copied to an array of the length
 * the call reported. Static helpers parse the binary blobs that TpmAtt returns.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace EnrollmentLib
{
    class NCrypt : IDisposable
    {
        /// <summary>
        /// Native.CheckStatus throws for most failures, so a provider that cannot be opened usually
        /// stops construction with an exception.
        /// </summary>
        internal NCrypt(String providerName)
        {
            Native.CheckStatus(Native.NCryptOpenStorageProvider(out provider, providerName, 0));
        }

        /// <summary>
        /// Frees the provider only when Dispose has not already done so, and swallows any
        /// exception.
        /// </summary>
        ~NCrypt()
        {
            if (!disposed)
            {
                try
                {
                    Native.NCryptFreeObject(provider);
                }
                catch { }
            }
        }
        /// <summary>
        /// Holds the result of ActivateAIKAndAttestNewKey: the secret the AIK recovered from the
        /// server challenge, the new key's exported public key, and the attestation and signature
        /// sections parsed from the attestation blob.
        /// </summary>
        internal class ActivationAndKey
        {
            public byte[] ActivationSecret;
            public byte[] Key;
            public byte[] Attestation;
            public byte[] Signature;
        }


        /// <summary>
        /// Steps run in this order: open the AIK, recover the server secret, create the new key,
        /// then have the AIK attest it. The new key's handle is freed after the attestation, and
        /// the AIK handle is always freed.
        /// </summary>
        internal ActivationAndKey ActivateAIKAndAttestNewKey(String AIKName, string subKeyName, byte[] activationCredential, byte[] encryptedSecret)
        {
            IntPtr hAik;
            if (!Native.CheckStatus(Native.NCryptOpenKey(provider, out hAik, AIKName, 0, 0)))
            {
                return null;
            }
            try
            {
                // The activation input is the credential followed directly by the encrypted
                // secret. For example, a 300-byte credential and a 256-byte secret give 556 bytes,
                // with the secret starting at offset 300.
                var credentialInput = new byte[activationCredential.Length + encryptedSecret.Length];
                Buffer.BlockCopy(activationCredential, 0, credentialInput, 0, activationCredential.Length);
                Buffer.BlockCopy(encryptedSecret, 0, credentialInput, activationCredential.Length, encryptedSecret.Length);

                byte[] secret = ActivateAIK(provider, hAik, credentialInput);
                if (secret == null)
                {
                    throw new Exception("Could not process activation challenge from server");
                }

                var keyInfo = CreateKey(subKeyName);

                // An empty nonce is passed, so the attestation is not tied to a challenge supplied
                // by the caller.
                var blob = GenerateKeyAttestation(hAik, keyInfo.hKey, new byte[0]);
                // The new key persists under subKeyName, so only this handle is released.
                // GetSignature later reopens the key by name.
                Native.NCryptFreeObject(keyInfo.hKey);
                AttestationBlob attestationInfo = ParseAttestationBlob(blob);
                if (attestationInfo == null)
                {
                    throw new Exception("Could not parse the key attestation");
                }

                // Key comes from the exported public key that CreateKey produced, not from the key
                // section parsed out of the attestation blob.
                return new ActivationAndKey()
                {
                    ActivationSecret = secret,
                    Key = keyInfo.ExportedPublic,
                    Attestation = attestationInfo.Attestation,
                    Signature = attestationInfo.Signature
                };
            }
            finally
            {
                Native.NCryptFreeObject(hAik);
            }
        }

        private class AttestationBlob
        {
            public byte[] Attestation;
            public byte[] Signature;
            public byte[] Key;
        }


        /// <summary>
        /// Recovers the secret by writing the activation blob to the AIK's PCP_TPM12_IDACTIVATION
        /// property and then reading the same property back. At most 1024 bytes can come back,
        /// trimmed to the reported size. Returns null only when CheckStatus reports a failure
        /// without throwing.
        /// </summary>
        private static byte[] ActivateAIK(IntPtr hProv, IntPtr hAIK, byte[] activationBlob)
        {
            byte[] secret = new byte[1024];
            UInt32 size = 0;

            // Activate AIK has been failing for no discernible reason, but setting the property seems to work.  There
            // was no difference in the blob being passed across though ... huh.
            if (Native.CheckStatus(Native.NCryptSetProperty(hAIK, "PCP_TPM12_IDACTIVATION", activationBlob, (UInt32)activationBlob.Length, 0)) &&
                Native.CheckStatus(Native.NCryptGetProperty(hAIK, "PCP_TPM12_IDACTIVATION", secret, (UInt32)secret.Length, out size, 0)))
            {
                var credentialsBytes = new byte[size];
                Buffer.BlockCopy(secret, 0, credentialsBytes, 0, (int)size);
                return credentialsBytes;
            }
            return null;
        }


        /// <summary>
        /// Reads the PCP_EKCERT property into a 4096-byte buffer and builds the certificate from
        /// exactly the bytes reported. Returns null when CheckStatus returns false.
        /// </summary>
        internal X509Certificate2 GetEKCertCertificate()
        {
            byte[] ekCert = new byte[4096];
            UInt32 size = 0;
            if (Native.CheckStatus(Native.NCryptGetProperty(provider, "PCP_EKCERT", ekCert, (UInt32)ekCert.Length, out size, 0)))
            {
                var certBytes = new byte[size];
                Buffer.BlockCopy(ekCert, 0, certBytes, 0, (int)size);
                return new X509Certificate2(certBytes);
            }
            return null;
        }


        /// <summary>
        /// Shared result type for CreateAIK and CreateKey. CreateAIK fills IdBinding and
        /// PublicBytes, and CreateKey fills PublicBytes and ExportedPublic. hKey is an open handle
        /// that the caller must free with NCryptFreeObject.
        /// </summary>
        internal class KeyInfo
        {
            public byte[] IdBinding;
            public byte[] PublicBytes;
            public byte[] ExportedPublic;
            public IntPtr hKey;
        }


        /// <summary>
        /// Creates and persists an AIK under aikKeyName and returns its identity binding and public
        /// blob, each trimmed from a 1024-byte buffer. A failure that CheckStatus reports without
        /// throwing becomes an exception here.
        /// </summary>
        internal KeyInfo CreateAIK(string aikKeyName)
        {

            byte[] idBinding = new byte[1024];
            byte[] aikPub = new byte[1024];
            UInt32 idSize = 0;
            UInt32 pubSize = 0;
            IntPtr hAIK;

            if (Native.CheckStatus(Native.PcpToolCreateAIK(provider, aikKeyName, out hAIK, idBinding, 1024, out idSize, aikPub, 1024, out pubSize)))
            {
                var data = new KeyInfo()
                {
                    PublicBytes = new byte[pubSize],
                    IdBinding = new byte[idSize],
                    hKey = hAIK,
                };
                Buffer.BlockCopy(idBinding, 0, data.IdBinding, 0, (int)idSize);
                Buffer.BlockCopy(aikPub, 0, data.PublicBytes, 0, (int)pubSize);
                return data;
            }
            throw new Exception("Could not create the AIK");
        }


        /// <summary>
        /// Opens the key by name, hashes the data with SHA-256 and has the provider sign that hash.
        /// Returns the signature trimmed to its reported size, or null when opening or signing
        /// fails without an exception.
        /// </summary>
        public byte[] GetSignature(string keyName, byte[] unsigned)
        {
            IntPtr hKey;
            if (!Native.CheckStatus(Native.NCryptOpenKey(provider, out hKey, keyName, 0, 0)))
            {
                return null;
            }

            try
            {
                var hash = SHA256.Create().ComputeHash(unsigned);

                Native.PKCS1_PADDING_INFO paddingInfo = new Native.PKCS1_PADDING_INFO();

                paddingInfo.pszAlgId = HashAlgorithmName.SHA256.Name;

                var size = Marshal.SizeOf(paddingInfo);
                // NCryptSignHash takes the padding structure as a pointer, so the structure is
                // copied to unmanaged memory. That memory is freed right after the call, before
                // the status is checked.
                var ptrPaddingInfo = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(paddingInfo, ptrPaddingInfo, false);

                byte[] signature = new byte[1024];
                UInt32 sigSize = 0;
                var status = Native.NCryptSignHash(hKey, ptrPaddingInfo, hash, (uint)hash.Length, signature, (uint)signature.Length, out sigSize, 0x2);
                Marshal.FreeHGlobal(ptrPaddingInfo);
                if (!Native.CheckStatus(status))
                {
                    return null;
                }
                var signatureResult = new byte[sigSize];
                Buffer.BlockCopy(signature, 0, signatureResult, 0, (int)sigSize);

                return signatureResult;
            }
            finally
            {
                // Runs on every path once the key is open, including when CheckStatus throws.
                Native.NCryptFreeObject(hKey);
            }
        }

        /// <summary>
        /// Creates and persists a key under keyName, then converts the returned RSA public blob.
        /// The handle in the result stays open for the caller to free.
        /// </summary>
        internal KeyInfo CreateKey(string keyName)
        {
            byte[] pubkey = new byte[4096];
            UInt32 size = 0;
            IntPtr hKey;
            if (Native.CheckStatus( Native.PcpToolCreateKey(provider, keyName, out hKey, pubkey, 1024, out size)))
            {
                var publicBytes = new byte[size];
                Buffer.BlockCopy(pubkey, 0, publicBytes, 0, (int)size);
                var exportedPublic = ConvertRSA1KeyBlobToExported(publicBytes);
                return new KeyInfo
                {
                    hKey = hKey,
                    PublicBytes = publicBytes,
                    ExportedPublic = exportedPublic
                };
            }
            throw new Exception("Could not create the key");
        }

        private byte[] GenerateKeyAttestation(IntPtr hAIK, IntPtr hKey, byte[] nonce)
        {
            UInt32 size = 0;

            byte[] blob = new byte[4096];
            Native.TpmAttGenerateKeyAttestation(hAIK, hKey, nonce, (uint)nonce.Length, blob, (uint)blob.Length, out size);
            var result = new byte[size];
            Buffer.BlockCopy(blob, 0, result, 0, (int)size);
            return result;
        }

        /// <summary>
        /// disposed is set only after the free succeeds, so a failed free leaves the finalizer to
        /// try again.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                try
                {
                    Native.NCryptFreeObject(provider);
                    disposed = true;
                }
                catch
                {

                }
            }

        }

        /// <summary>
        /// Splits an AIK identity binding into three length-prefixed fields, followed by the rest
        /// of the buffer as the creation signature. For example, a 700-byte binding whose fields
        /// take 2+300, 2+60 and 2+80 bytes leaves 254 bytes of signature.
        /// </summary>
        internal static TPMInfo ParseIDBinding(byte[] idBinding)
        {
            TPMInfo tpmInfo = new TPMInfo();
            int index = 0;

            // Credential blob 
            tpmInfo.AIKPubBytes = ReadLengthPrefixedBytes(idBinding, ref index);
            tpmInfo.AIKCreationInfo = ReadLengthPrefixedBytes(idBinding, ref index);
            tpmInfo.AIKCreationAttestation = ReadLengthPrefixedBytes(idBinding, ref index);

            tpmInfo.AIKCreationSignature = new byte[idBinding.Length - index];
            Buffer.BlockCopy(idBinding, index, tpmInfo.AIKCreationSignature, 0, tpmInfo.AIKCreationSignature.Length);
            return tpmInfo;
        }

        /// <summary>
        /// Reads three 32-bit lengths at offsets 12, 16 and 20, then reads the attestation,
        /// signature and key sections back to back from offset 24. The lengths must account for the
        /// whole blob: lengths 100, 256 and 300 need exactly 24+100+256+300 = 680 bytes, and any
        /// other total returns null.
        /// </summary>
        private static AttestationBlob ParseAttestationBlob(byte[] blob)
        {
            var info = new AttestationBlob();
                int attestationLength = BitConverter.ToInt32(blob, 12);
                int signatureLength = BitConverter.ToInt32(blob, 16);
                int keyLength = BitConverter.ToInt32(blob, 20);

                info.Attestation = new byte[attestationLength];
                info.Signature = new byte[signatureLength];
                var rawKey = new byte[keyLength];

                int index = 24;
                Buffer.BlockCopy(blob, index, info.Attestation, 0, attestationLength);
                index += attestationLength;

                Buffer.BlockCopy(blob, index, info.Signature, 0, signatureLength);
                index += signatureLength;

                Buffer.BlockCopy(blob, index, rawKey, 0, keyLength);
                info.Key = ParsePCPKeyBlob(rawKey);
                index += keyLength;

                if (index != blob.Length)
                {
                    // Probably a parsing error
                    return null;
                }

                return info;
        }


        /// <summary>
        /// Reads a 2-byte big-endian length at index, returns that many following bytes and moves
        /// index past them. On a little-endian host, the bytes 00 20 read as 0x2000 and swap to 32,
        /// so 32 bytes are copied from index+2 and index advances by 34.
        /// </summary>
        private static byte[] ReadLengthPrefixedBytes(byte[] buffer, ref int index)
        {
            short length = IPAddress.HostToNetworkOrder(BitConverter.ToInt16(buffer, index));
            var result = new byte[length];
            Buffer.BlockCopy(buffer, index + 2, result, 0, length);
            index = index + 2 + length;
            return result;
        }

        /// <summary>
        /// Returns the public area of a PCP key blob without its length prefix, using the offset
        /// stored at byte 4 and the size stored at byte 16. Returns null when the area runs past
        /// the blob or its prefix disagrees with its size.
        /// </summary>
        private static byte[] ParsePCPKeyBlob(byte[] blob)
        {
            int publicOffset = BitConverter.ToInt32(blob, 4);
            int publicSize = BitConverter.ToInt32(blob, 16);

            var publicArea = new byte[publicSize];

            if (publicOffset + publicSize > blob.Length)
            {
                return null;
            }

            Buffer.BlockCopy(blob, publicOffset, publicArea, 0, publicSize);

            // public area starts with a 2 byte big-endian length
            short expLengthShort = BitConverter.ToInt16(publicArea, 0);
            expLengthShort = IPAddress.NetworkToHostOrder(expLengthShort);
            // The prefix must equal the area size minus two, so a 282-byte area must start with
            // 280.
            if (expLengthShort != publicArea.Length - 2)
            {
                return null;
            }

            byte[] publicContent = new byte[expLengthShort];

            Buffer.BlockCopy(publicArea, 2, publicContent, 0, expLengthShort);

            return publicContent;
        }

        /// <summary>
        /// Reads the exponent and modulus lengths at offsets 8 and 12, then takes the exponent and
        /// the modulus in that order starting at offset 24. A 3-byte exponent and a 256-byte
        /// modulus need at least 283 bytes, and a shorter blob gives null.
        /// </summary>
        private static byte[] ConvertRSA1KeyBlobToExported(byte[] blob)
        {
            int exponentLength = BitConverter.ToInt32(blob, 8);
            int modulusLength = BitConverter.ToInt32(blob, 12);

                int index = 24;
                byte[] exponent = new byte[exponentLength];
                byte[] modulus = new byte[modulusLength];

                if (index + exponentLength + modulusLength > blob.Length)
                {
                    return null;
                }

                Buffer.BlockCopy(blob, index, exponent, 0, exponentLength);
                index += exponentLength;
                Buffer.BlockCopy(blob, index, modulus, 0, modulusLength);

                return PublicRSA.ExportPublicKey(new RSAParameters { Exponent = exponent, Modulus = modulus });

        }


        /// <summary>
        /// Opened once in the constructor and used by every instance call until Dispose frees it.
        /// </summary>
        private IntPtr provider;
        private bool disposed = false;
    }
}
