/*
 * Runs one enrollment from start to finish. It chooses an attested or a plain TPM provider and
 * builds the CSR. It then either posts the CSR and hands the returned certificate chain to the
 * updater, or shows the CSR as base64. Progress and failures go through the updater, and any
 * exception is reported there instead of escaping.
 */
using System;

using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EnrollmentLib
{
    public class EnrollProcess
    {
        const int ADMIN_KEY_LENGTH_IN_BYTES = 24;

        const int NTE_DEVICE_NOT_READY = unchecked((int)0x80090030);
        const int NTE_DEVICE_NOT_FOUND = unchecked((int)0x80090035);
        const int NTE_PARAMETER_NOT_CORRECT = unchecked((int)0x80090027);

        public static void EnrollFile(ProtocolFile file, EnrollmentUpdater updater)
        {
            try
            {
                // A missing attestation section is replaced by a default object, so
                // RequireAttestation can be read without a null check.
                if (file.Attestation == null) {
                    file.Attestation = new ProtocolFile.AttestationInfo();
                }

                EnrollmentProcessor provider = new SecureStorageEnrollmentProvider();
                if (file.Attestation.RequireAttestation)
                {
                    updater.Update("Request requires attestation", false);

                    // Attested enrollment posts to the attestation URL while the CSR is being
                    // created and must post the CSR afterwards. Both URLs are therefore checked
                    // before any TPM work starts.
                    if (file.Csr.PostbackURL == null 
                        || file.Attestation.PostbackURL == null) {
                        updater.Update("Attested certificates require CSR and attestation postback URLs", false, new Exception("Invalid Configuration"));
                        return;
                    }

                    provider = new AttestedEnrollmentProvider();
                }

                updater.Update("Preparing CSR", false);

                // Either provider signals failure with null, for example when the signature does
                // not verify.
                var csrBytes = provider.GenerateCSR(file);
                if (csrBytes == null)
                {
                    updater.Update("Failed to generate CSR.", false);
                    return;
                }
                updater.Update("CSR Made", false);

                if (file.Csr.PostbackURL != null)
                {
                    // Post CSR to page and get back enrollment certificate
                    byte[] returnedData = Utils.PostCsr(file, updater, csrBytes);
                    updater.Update("Certificate downloaded. Installing.", false);

                    // The PEM result is used whenever parsing returns a list, including an empty
                    // list when no PEM header is found. If an exception is thrown instead, the raw
                    // response is treated as a single certificate.
                    var certChain = new System.Collections.Generic.List<byte[]>();
                    try
                    {
                        var Pems = PemHandler.GetRawContents(System.Text.Encoding.UTF8.GetString(returnedData));
                        if(Pems != null) {
                            certChain = Pems;
                        }
                    }
                    catch
                    {
                        certChain.Add(returnedData);
                    }

                    // The key name is rebuilt from the subject so the updater can pair the
                    // downloaded certificate with the persisted key.
                    updater.FinalizeCert(certChain, provider.GetKeyName(file.Csr.Subject));
                }
                else
                {
                    // Not uploading so just offer manual copying and pasting.
                    string base64CSR = Convert.ToBase64String(csrBytes);
                    updater.Update(base64CSR, false);
                }

                // This is the only call in this method that passes true.
                updater.Update("Done", true);
            }
            catch (Exception e)
            {
                updater.Update("Enrollment Exception", false, e);
            }
           
        }
    }
}
