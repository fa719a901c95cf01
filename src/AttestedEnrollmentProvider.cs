/*
 * Builds a PKCS#10 certificate request for a TPM key whose creation is attested by a newly created
 * AIK. GenerateCSR has NCryptKeyActivator create the AIK and collect TPM identity data, and posts
 * that data as JSON to the attestation postback URL. It then passes the server's reply back to the
 * activator, which recovers the server secret and creates and attests the new key. DelaySignedCSR
 * builds the request around the new public key, the provider signs the request bytes under the
 * key's name, and the signature is applied and verified. Key and AIK names both come from the
 * subject string, so later calls find the same persisted keys.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.Asn1.Utilities;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using X509Extension = Org.BouncyCastle.Asn1.X509.X509Extension;

namespace EnrollmentLib
{
    /// <summary>
    /// Returns null instead of a request when attestation is not required, which leaves that case
    /// to SecureStorageEnrollmentProvider in EnrollFile.
    /// </summary>
    class AttestedEnrollmentProvider : EnrollmentProcessor
    {
        private NCryptKeyActivator store;

        public AttestedEnrollmentProvider() {
            store = new NCryptKeyActivator();
        }

        public byte[] GenerateCSR(ProtocolFile file)
        {
            // GetKeyName rebuilds this same subject-derived name, which lets EnrollFile hand the
            // key to FinalizeCert once the certificate comes back.
            string KeyName = MakeKeyName(file.Csr.Subject);

            AttestedKeyInfo keyInfo;
            byte[] csr_pending;
            byte[] signature;

            if (file.Attestation.RequireAttestation) {
                // Both activator calls below must get the same AIK name, because the second one
                // reopens the AIK that the first created and persisted under this name.
                string AIKName = "Zalrenex AIK:" + file.Csr.Subject;

                // Null here means the TPM could not read the endorsement public key.
                TPMInfo TpmInfo = store.GetTPMInfoWithNewAIK(AIKName);
                if (TpmInfo == null) {
                    return null; // fail
                }

                System.Net.WebClient client = new System.Net.WebClient();
                client.Headers.Add("Content-Type", "text/json");
                // The field names come from the TPMInfo JsonProperty attributes, and Newtonsoft
                // writes each byte array as a base64 string.
                string TpmInfoJSONstring = Newtonsoft.Json.JsonConvert.SerializeObject(TpmInfo);
                // Blocks until the server answers, and network or HTTP errors throw into the catch
                // in EnrollFile. The response body must be JSON that deserializes to
                // ActivationCredentials.
                byte[] activationCredentialsJSON = client.UploadData(file.Attestation.PostbackURL, "POST", System.Text.Encoding.UTF8.GetBytes(TpmInfoJSONstring));

                // We need the AIK to be generated first to sign with it
                keyInfo = store.GenerateAttestedKey(AIKName, KeyName, activationCredentialsJSON);
            } else {
                return null;
            }

            // Building the request needs only public data. Signing happens separately in the next
            // two steps because the private key is reached only by name through the provider.
            DelaySignedCSR csr = new DelaySignedCSR(file.Csr.Subject, keyInfo);
            csr_pending = csr.GetUnsigned();
            signature = store.GetSignature(KeyName, csr_pending);
            // Yields null when the signature does not verify against the request's own public key.
            return csr.ApplySignature(signature);
        }

        /// <summary>
        /// Returns the same name that GenerateCSR used for the key, so the key can be found again
        /// after enrollment.
        /// </summary>
        public string GetKeyName(string subject) {
            //Structure:
            // nonce extension 1.3.6.1.4.1.6449.55555.1
            // attestation response 1.3.6.1.4.1.6449.55555.2
            // attestation signature 1.3.6.1.4.1.6449.55555.3

            return MakeKeyName(subject);
            
        }

        private string MakeKeyName(X509Certificate2 cert)
        {
            return MakeKeyName(cert.Subject.ToString());
        }

        private string MakeKeyName(string subject)
        {
            return ("Zalrenex Cert Key:" + subject);
        }
    }

    public class TPMInfo
    {
        [Newtonsoft.Json.JsonProperty("aik_pub_bytes")] public byte[] AIKPubBytes;
        [Newtonsoft.Json.JsonProperty("aik_creation_attestation")] public byte[] AIKCreationAttestation;
        [Newtonsoft.Json.JsonProperty("aik_creation_info")] public byte[] AIKCreationInfo;
        [Newtonsoft.Json.JsonProperty("aik_creation_signature")] public byte[] AIKCreationSignature;
        [Newtonsoft.Json.JsonProperty("ek_pub_bytes")] public byte[] EKPubBytes;
        [Newtonsoft.Json.JsonProperty("ek_cert")] public byte[] EKCert;
    }

    class ActivationCredentials
    {
        [Newtonsoft.Json.JsonProperty("credentials")] public byte[] Credentials;
        [Newtonsoft.Json.JsonProperty("encrypted_secret")] public byte[] EncryptedSecret;
    }

    /// <summary>
    /// Carries the new key's public part and, for attested keys, the recovered secret, the
    /// attestation and its signature. When no secret is set, DelaySignedCSR adds no extensions and
    /// reads only PublicKey.
    /// </summary>
    public class AttestedKeyInfo
    {
        public byte[] RecoveredSecret;
        public byte[] Attestation;
        public byte[] AttestedSignature;
        public byte[] PublicKey;
    }

    /// <summary>
    /// Wraps a request whose signature is supplied later: GetUnsigned gives the bytes to sign, and
    /// ApplySignature inserts a signature made elsewhere, so the private key stays in the provider.
    /// </summary>
    class DelaySignedCSR
    {
        private Pkcs10CertificationRequestDelaySigned csr;


        public DelaySignedCSR(string subjectName, AttestedKeyInfo keyInfo) {
            // State-or-Province not recognized by PKCS.NET  
            if(!X509Name.DefaultLookup.ContainsKey("s")) {
                X509Name.DefaultLookup.Add("s", new DerObjectIdentifier("2.5.4.8"));
            }

            X509Name subject = new X509Name(true, X509Name.DefaultLookup, subjectName);
            // PublicKey must be a DER SubjectPublicKeyInfo, which is the encoding PublicKeyFactory
            // parses.
            var publicKey = PublicKeyFactory.CreateKey(keyInfo.PublicKey);
            Asn1Set attributes = null;

            var extnOIDs = new List<DerObjectIdentifier>();
            var extnValues = new List<X509Extension>();
            // All three extensions are marked critical and are added only together. Attestation
            // and AttestedSignature are read only when a secret is present.
            if (keyInfo.RecoveredSecret != null && keyInfo.RecoveredSecret.Length != 0)
            {
                extnOIDs.Add(new DerObjectIdentifier("1.3.6.1.4.1.6449.55555.1"));
                extnValues.Add(new X509Extension(true, new DerOctetString(keyInfo.RecoveredSecret)));

                extnOIDs.Add(new DerObjectIdentifier("1.3.6.1.4.1.6449.55555.2"));
                extnValues.Add(new X509Extension(true, new DerOctetString(keyInfo.Attestation)));

                extnOIDs.Add(new DerObjectIdentifier("1.3.6.1.4.1.6449.55555.3"));
                extnValues.Add(new X509Extension(true, new DerOctetString(keyInfo.AttestedSignature)));
            }

            // The extension-request attribute is added even when no extensions were collected.
            attributes = new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(new X509Extensions(extnOIDs, extnValues))));

            // SHA256WITHRSA matches NCrypt.GetSignature, which hashes the data to sign with
            // SHA-256 before the provider signs it.
            csr = new Pkcs10CertificationRequestDelaySigned("SHA256WITHRSA", subject, publicKey, attributes);
        }

        public byte[] GetUnsigned() { 
            return this.csr.GetDataToSign();
        }

        /// <summary>
        /// The signature must be an RSA SHA-256 signature over the bytes from GetUnsigned. Verify
        /// checks it against the request's own public key.
        /// </summary>
        public byte[] ApplySignature(byte[] signature) {
            this.csr.SignRequest(signature);
            if (csr.Verify()) {
                return csr.GetDerEncoded();
            } else {
                return null;
            }
        }        
    }
}
