/*
 * Connects to the TPM through Tpm2Lib at construction and does key work through the platform
 * crypto provider. Each call opens a fresh NCrypt instance, so each provider handle lasts only for
 * that call. Keys pass between calls by name: GetTPMInfoWithNewAIK persists the AIK that
 * GenerateAttestedKey later reopens under the same name, and the signing and certificate methods
 * find keys by name as well.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Tpm2Lib;

using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1.Pkcs;

namespace EnrollmentLib
{
    class NCryptKeyActivator
    {
        const string Provider = "Microsoft Platform Crypto Provider";

        public NCryptKeyActivator() {
            TbsDevice device = new TbsDevice(true);
            device.Connect();
            tpm = new Tpm2(device, Behavior.Passthrough);
        }

        public TPMInfo GetTPMInfoWithNewAIK(String AIKName) {

            byte[] name;
            byte[] qualifiedName;
            // _AllowErrors keeps a failed read from throwing, so the result is checked instead and
            // null returned on failure. The public area is kept in EKpub.
            EKpub = tpm._AllowErrors().ReadPublic(hEK, out name, out qualifiedName);
            if (!tpm._LastCommandSucceeded()) {
                return null;
            }

            using (var nCrypt = new NCrypt(Provider)) {
                var ekCert = nCrypt.GetEKCertCertificate();
                if (ekCert == null) {
                    throw new Exception("Could not get EK Cert");
                }

                var keyInfo = nCrypt.CreateAIK(AIKName);
                // The AIK stays persisted under its name, so its handle is not needed any further.
                Native.NCryptFreeObject(keyInfo.hKey);
                var tpmInfo = NCrypt.ParseIDBinding(keyInfo.IdBinding);
                tpmInfo.EKCert = ekCert.RawData;

                byte[] exponent;
                byte[] modulus;

                var rawBytes = EKpub.GetTpmRepresentation();

                var ekParam = EKpub.parameters as RsaParms;
                // An exponent of 0 in the TPM parameters stands for the default exponent. Any
                // other value is converted to big-endian bytes.
                exponent = ekParam.exponent == 0 ? RsaParms.DefaultExponent : Globs.HostToNet(ekParam.exponent);
                modulus = (EKpub.unique as Tpm2bPublicKeyRsa).buffer;

                tpmInfo.EKPubBytes = PublicRSA.ExportPublicKey(new RSAParameters { Exponent = exponent, Modulus = modulus });

                return tpmInfo;

            }
        }

        public AttestedKeyInfo GenerateAttestedKey(String AIKName,  String keyName, byte[] rawActivationCredentials) {
            // The server reply is decoded as UTF-8 JSON, and a reply that deserializes to null
            // gives null.
            var activationCredentials = Newtonsoft.Json.JsonConvert.DeserializeObject<ActivationCredentials>(
                              System.Text.Encoding.UTF8.GetString(rawActivationCredentials));
            if (activationCredentials == null) {
                return null;
            }

            using (var nCrypt = new NCrypt(Provider)) {
                var activationInfo = nCrypt.ActivateAIKAndAttestNewKey(AIKName, keyName, activationCredentials.Credentials, activationCredentials.EncryptedSecret);

                return new AttestedKeyInfo() {
                    RecoveredSecret = activationInfo.ActivationSecret,
                    Attestation = activationInfo.Attestation,
                    PublicKey = activationInfo.Key,
                    AttestedSignature = activationInfo.Signature
                };
            }
        }

        public byte[] GenerateKey(string keyName)
        {
            using (var nCrypt = new NCrypt(Provider))
            {
                var key = nCrypt.CreateKey(keyName);
                // Only the handle is freed. The key stays stored under keyName for GetSignature
                // and PostProcessCertificate.
                Native.NCryptFreeObject(key.hKey);
                return key.ExportedPublic;
            }
        }

        public byte[] GetSignature(string keyName, byte[] unsigned) {
            using (var nCrypt = new NCrypt(Provider))
            {
                return nCrypt.GetSignature(keyName, unsigned);
            }
        }

        public X509Certificate2 PostProcessCertificate(string keyName, X509Certificate2 cert)
        {
            // Reopens the persisted key through CNG on the same provider and returns a copy of the
            // certificate bound to that key.
            using (var key = CngKey.Open(keyName, new CngProvider(Provider)))
            {
                var csp = new RSACng(key);
                return cert.CopyWithPrivateKey(csp);
            }
        }


        Tpm2 tpm;
        TpmPublic EKpub;
        TpmHandle hEK = new TpmHandle(0x81010001);
    }
}
