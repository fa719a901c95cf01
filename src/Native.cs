/*
 * Declares the ncrypt.dll and TpmAtt.dll entry points used for TPM-backed keys and converts their
 * status codes. Each function returns a 32-bit status that callers pass to CheckStatus.
 * CheckStatus returns true for zero, returns false for the device-not-ready code or for a status
 * that stays non-negative after conversion, and otherwise throws the exception that matches the
 * HRESULT.
 */
using System;
using System.Runtime.InteropServices;

namespace EnrollmentLib
{
    class Native
    {
        /// <summary>
        /// NCrypt.GetSignature marshals this structure into unmanaged memory. With CharSet.Unicode,
        /// the string field becomes a pointer to a UTF-16 algorithm name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct PKCS1_PADDING_INFO
        {
            public string pszAlgId;
        }

        internal const UInt32 NCRYPT_OVERWRITE_KEY_FLAG = 0x00000080;
        internal const String NCRYPT_LENGTH_PROPERTY = "Length";

        [DllImport("ncrypt.dll", EntryPoint = "NCryptOpenStorageProvider", CharSet = CharSet.Unicode)]
        extern internal static UInt32 NCryptOpenStorageProvider(out System.IntPtr phProvider, String pszProviderName, uint dwFlags);

        [DllImport("ncrypt.dll", EntryPoint = "NCryptGetProperty", CharSet = CharSet.Unicode)]
        extern internal static UInt32 NCryptGetProperty(
                        IntPtr hObject,
                        String pszProperty,
            [In, Out] byte[] pbOutput,
                        UInt32 cbOutput,
            out         UInt32 pcbResult,
                        uint dwFlags);

        [DllImport("ncrypt.dll", EntryPoint = "NCryptSetProperty", CharSet = CharSet.Unicode)]
        extern internal static UInt32 NCryptSetProperty(
                    IntPtr hObject,
                    String pszProperty,
                    [In] byte[] pbInput,
                    UInt32 cbInput,
                    uint dwFlags);

        [DllImport("ncrypt.dll", EntryPoint = "NCryptCreatePersistedKey", CharSet = CharSet.Unicode)]
        extern internal static UInt32 NCryptCreatePersistedKey(
            IntPtr hProvider,
            out IntPtr phKey,
            [In] String pszAlgId,
            [In] String pszKeyName,
            uint cbInput,
            uint dwFlags
            );

        [DllImport("ncrypt.dll", EntryPoint = "NCryptFinalizeKey", CharSet = CharSet.Unicode)]
        extern internal static UInt32 NCryptFinalizeKey(
            IntPtr hKey,
            uint dwFlags
            );

        [DllImport("ncrypt.dll", EntryPoint = "NCryptOpenKey", CharSet = CharSet.Unicode)]
        extern internal static UInt32 NCryptOpenKey(
            IntPtr hProvider,
            out IntPtr phKey,
            String pszKeyName,
            uint dwLegacyKeySpec,
            uint dwFlags);

        [DllImport("ncrypt.dll", EntryPoint = "NCryptExportKey", CharSet = CharSet.Unicode)]
        extern internal static UInt32 NCryptExportKey(
                        IntPtr hKey, 
                        IntPtr hExportKey, 
                        String pszBlobType,
                        IntPtr ParameterList, 
            [Out]       byte[] pbOutput, 
                        UInt32 cbOutput,
            out         UInt32 pcbResult,
                        uint dwFlags);

        /// <summary>
        /// These entry points come from TpmAtt.dll rather than ncrypt.dll, so that library must be
        /// loadable when they are first called.
        /// </summary>
        [DllImport("TpmAtt.dll", EntryPoint = "TpmAttGenerateKeyAttestation", CharSet = CharSet.Unicode)]
        extern internal static UInt32 TpmAttGenerateKeyAttestation(
                IntPtr hAIK,
                IntPtr hKey,
                [In] byte[] pbNonce,
                UInt32 cbNonce,
                [Out] byte[] pbOutput,
                UInt32 cbOutput,
                out UInt32 pcbResult);

        [DllImport("TpmAtt.dll", EntryPoint = "PcpToolCreateAIK", CharSet = CharSet.Unicode)]
        extern internal static UInt32 PcpToolCreateAIK(
                IntPtr hProv,
                string keyName,
                out IntPtr hKey,
                [Out] byte[] pbIdBinding,
                UInt32 cbIdBinding,
                out UInt32 pcbIdBindingResult,
                [Out] byte[] pbAikPub,
                UInt32 cbAikPub,
                out UInt32 pcbAIKPubResult);

        [DllImport("TpmAtt.dll", EntryPoint = "PcpToolCreateKey", CharSet = CharSet.Unicode)]
        extern internal static UInt32 PcpToolCreateKey(
                IntPtr hProv,
                string keyName,
                out IntPtr hKey,
                [Out] byte[] pbKeyPub,
                UInt32 cbKeyPub,
                out UInt32 pcbKeyPub);

        [DllImport("TpmAtt.dll", EntryPoint = "PcpToolActivateAIK", CharSet = CharSet.Unicode)]
        extern internal static UInt32 PcpToolActivateAIK(
                IntPtr hAIK,
                [In] byte[] pbActivationBlob,
                UInt32 cbActivationBlob,
                [Out] byte[] pbSecret,
                UInt32 cbSecret,
                out UInt32 pcbSecret);

        [DllImport("ncrypt.dll", EntryPoint = "NCryptSignHash", CharSet = CharSet.Unicode)]
        extern internal static UInt32 NCryptSignHash(
            IntPtr hKey,
            IntPtr paddingInfo,
            [In] byte[] pbHashValue,
            UInt32 cbHashValue,
            [Out] byte[] pbSignature,
            UInt32 cbSignature,
            out UInt32 pcbSignatureResult,
            UInt32 dwFlags);

        [DllImport("ncrypt.dll", EntryPoint = "NCryptFreeObject", CharSet = CharSet.Unicode)]
        extern internal static UInt32 NCryptFreeObject(IntPtr hObject);

        /// <summary>
        /// Treats positive values as Win32 error codes and packs them into an HRESULT, while zero
        /// and values with the top bit set pass through unchanged. For example, 5 becomes 5 |
        /// 0x70000 | 0x80000000 = 0x80070005.
        /// </summary>
        private static uint HResultFromWin32(uint error)
        {
            // Do nothing if it is already an HRESULT
            if ((int)error > 0)
            {
                // Otherwise, continue with the conversion
                // Mask off all but the Win32 error code
                error &= 0xffff;

                // Set the Facility to Win32
                error |= 0x7 << 16;

                // Set the HRESULT SEVERE bit
                error |= 0x80000000;
            }

            return error;
        }

        internal static bool CheckStatus(UInt32 securityStatus)
        {
            if (securityStatus != 0)
            {
                // Codes whose facility field is 9 are kept as they are; for 0x80090030, shifting
                // by 16 gives 0x8009, and masking with 0x1FFF gives 9. Other codes go through
                // HResultFromWin32, which changes only positive values.
                if (((securityStatus >> 16) & 0x1FFF) != 0x9)
                {
                    securityStatus = HResultFromWin32(securityStatus);
                }

                // A device that is not ready is reported as a failure instead of an exception.
                if (securityStatus == 0x80090030)
                {
                    return false;
                }

                // ThrowExceptionForHR throws only for negative HRESULTs, so the false return is
                // reached for a nonzero status that stays non-negative.
                Marshal.ThrowExceptionForHR((int)securityStatus);
                return false;
            }
            return true;
        }
    }
}
