/*
 * Stand-in for the Windows TPM stack: tbs.dll (TPM Base Services), ncrypt.dll (the Microsoft
 * Platform Crypto Provider) and TpmAtt.dll (the PCP toolkit), with only the exports that
 * EnrollmentLib and stubs/Tpm2Lib call. It is not a TPM: keys are software RSA-2048 keys made with
 * OpenSSL's libcrypto and held in memory for the process's life, found by their UTF-16 name.
 * The EK is one such key at persistent handle 0x81010001, with a self-signed certificate.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <openssl/evp.h>
#include <openssl/rsa.h>
#include <openssl/sha.h>
#include <openssl/x509.h>
#include <openssl/core_names.h>

#define NTE_BAD_DATA         0x80090005u
#define NTE_BAD_KEYSET       0x80090016u
#define NTE_BUFFER_TOO_SMALL 0x80090028u
#define NTE_NOT_SUPPORTED    0x80090029u
#define NTE_FAIL             0x80090020u
#define TBS_E_BUFFER_TOO_SMALL 0x80284005u

#define EK_HANDLE 0x81010001u
#define RSA1_MAGIC 0x31415352u          /* "RSA1" */
#define KEY_BLOB_MAGIC 0x5042594Bu      /* this stand-in's own tags */
#define ATTESTATION_MAGIC 0x5441594Bu

struct key {
	struct key *next;
	uint16_t *name;
	EVP_PKEY *pkey;
	unsigned char secret[512];
	size_t secret_len;
};

static struct key *keys;
static EVP_PKEY *ek;
static unsigned char *ek_cert;
static int ek_cert_len;
static int provider_handle;

static size_t u16len(const uint16_t *s)
{
	size_t n = 0;
	while (s[n])
		n++;
	return n;
}

static int u16eq_ascii(const uint16_t *s, const char *a)
{
	for (; *s && *a; s++, a++)
		if (*s != (unsigned char)*a)
			return 0;
	return *s == 0 && *a == 0;
}

static void put_u16be(unsigned char *p, uint32_t v) { p[0] = v >> 8; p[1] = v; }
static void put_u32be(unsigned char *p, uint32_t v) { p[0] = v >> 24; p[1] = v >> 16; p[2] = v >> 8; p[3] = v; }
static void put_u32le(unsigned char *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }
static uint32_t get_u16be(const unsigned char *p) { return (uint32_t)p[0] << 8 | p[1]; }
static uint32_t get_u32be(const unsigned char *p)
{
	return (uint32_t)p[0] << 24 | (uint32_t)p[1] << 16 | (uint32_t)p[2] << 8 | p[3];
}

/* Sets *result to the length, then copies when a buffer is given and it is large enough. */
static uint32_t copy_out(const void *src, uint32_t len, unsigned char *out, uint32_t cb, uint32_t *result)
{
	if (result)
		*result = len;
	if (!out)
		return 0;
	if (cb < len)
		return NTE_BUFFER_TOO_SMALL;
	memcpy(out, src, len);
	return 0;
}

static int spki(EVP_PKEY *pkey, unsigned char **der)
{
	*der = NULL;
	return i2d_PUBKEY(pkey, der);
}

static int modulus(EVP_PKEY *pkey, unsigned char *out, int len)
{
	BIGNUM *n = NULL;
	int ok = EVP_PKEY_get_bn_param(pkey, OSSL_PKEY_PARAM_RSA_N, &n) && BN_bn2binpad(n, out, len) == len;
	BN_free(n);
	return ok;
}

/* RSA PKCS#1 v1.5 signature of a digest made with md. */
static int sign_digest(EVP_PKEY *pkey, const EVP_MD *md, const unsigned char *digest, size_t dlen,
		       unsigned char *sig, size_t *siglen)
{
	EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(pkey, NULL);
	int ok = ctx && EVP_PKEY_sign_init(ctx) > 0 &&
		 EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_PADDING) > 0 &&
		 EVP_PKEY_CTX_set_signature_md(ctx, md) > 0 &&
		 EVP_PKEY_sign(ctx, sig, siglen, digest, dlen) > 0;
	EVP_PKEY_CTX_free(ctx);
	return ok;
}

static int sign_sha256(EVP_PKEY *pkey, const unsigned char *data, size_t len, unsigned char *sig, size_t *siglen)
{
	unsigned char digest[32];
	SHA256(data, len, digest);
	return sign_digest(pkey, EVP_sha256(), digest, sizeof digest, sig, siglen);
}

static int ensure_ek(void)
{
	if (ek)
		return 1;
	EVP_PKEY *pkey = EVP_RSA_gen(2048);
	X509 *cert = X509_new();
	int ok = pkey && cert;
	if (ok) {
		X509_NAME *name = X509_get_subject_name(cert);
		X509_set_version(cert, 2);
		ASN1_INTEGER_set(X509_get_serialNumber(cert), (long)time(NULL));
		X509_gmtime_adj(X509_getm_notBefore(cert), 0);
		X509_gmtime_adj(X509_getm_notAfter(cert), 10L * 365 * 24 * 3600);
		X509_NAME_add_entry_by_txt(name, "CN", MBSTRING_ASC, (const unsigned char *)"Stand-in TPM EK", -1, -1, 0);
		X509_set_issuer_name(cert, name);
		ok = X509_set_pubkey(cert, pkey) && X509_sign(cert, pkey, EVP_sha256()) > 0;
	}
	if (ok) {
		ek_cert = NULL;
		ek_cert_len = i2d_X509(cert, &ek_cert);
		ok = ek_cert_len > 0;
	}
	X509_free(cert);
	if (!ok) {
		EVP_PKEY_free(pkey);
		return 0;
	}
	ek = pkey;
	return 1;
}

static struct key *find_key(const uint16_t *name)
{
	for (struct key *k = keys; k; k = k->next)
		if (u16len(k->name) == u16len(name) && !memcmp(k->name, name, 2 * u16len(name)))
			return k;
	return NULL;
}

/* Makes a new RSA-2048 key under name; an existing key of that name is replaced. */
static struct key *create_key(const uint16_t *name)
{
	EVP_PKEY *pkey = EVP_RSA_gen(2048);
	if (!pkey)
		return NULL;
	struct key *k = find_key(name);
	if (!k) {
		size_t bytes = 2 * (u16len(name) + 1);
		k = calloc(1, sizeof *k);
		k->name = malloc(bytes);
		memcpy(k->name, name, bytes);
		k->next = keys;
		keys = k;
	}
	EVP_PKEY_free(k->pkey);
	k->pkey = pkey;
	k->secret_len = 0;
	return k;
}

/* ---- tbs.dll ---- */

uint32_t Tbsi_Context_Create(const void *params, void **context)
{
	(void)params;
	if (!ensure_ek())
		return NTE_FAIL;
	*context = &provider_handle;
	return 0;
}

static uint32_t tpm_error(unsigned char *res, uint32_t *cbRes, uint32_t rc)
{
	if (*cbRes < 10)
		return TBS_E_BUFFER_TOO_SMALL;
	put_u16be(res, 0x8001);
	put_u32be(res + 2, 10);
	put_u32be(res + 6, rc);
	*cbRes = 10;
	return 0;
}

uint32_t Tbsip_Submit_Command(void *context, uint32_t locality, uint32_t priority,
			      const unsigned char *cmd, uint32_t cbCmd, unsigned char *res, uint32_t *cbRes)
{
	(void)context; (void)locality; (void)priority;
	if (cbCmd < 10 || get_u32be(cmd + 6) != 0x00000173)
		return tpm_error(res, cbRes, 0x0143);
	if (cbCmd < 14 || get_u32be(cmd + 10) != EK_HANDLE || !ensure_ek())
		return tpm_error(res, cbRes, 0x018B);

	/* TPMT_PUBLIC of the EK: RSA, SHA-256, AES-128-CFB, no scheme, 2048 bits, default exponent. */
	static const unsigned char head[] = {
		0x00, 0x01, 0x00, 0x0B, 0x00, 0x03, 0x00, 0xB2, 0x00, 0x00,
		0x00, 0x06, 0x00, 0x80, 0x00, 0x43, 0x00, 0x10, 0x08, 0x00,
		0x00, 0x00, 0x00, 0x00, 0x01, 0x00 };
	unsigned char pub[sizeof head + 256];
	memcpy(pub, head, sizeof head);
	if (!modulus(ek, pub + sizeof head, 256))
		return NTE_FAIL;
	unsigned char name[34];
	put_u16be(name, 0x000B);
	SHA256(pub, sizeof pub, name + 2);

	uint32_t size = 10 + 2 + sizeof pub + 2 * (2 + sizeof name);
	if (*cbRes < size)
		return TBS_E_BUFFER_TOO_SMALL;
	unsigned char *p = res;
	put_u16be(p, 0x8001);
	put_u32be(p + 2, size);
	put_u32be(p + 6, 0);
	p += 10;
	put_u16be(p, sizeof pub);
	memcpy(p + 2, pub, sizeof pub);
	p += 2 + sizeof pub;
	for (int i = 0; i < 2; i++, p += 2 + sizeof name) {
		put_u16be(p, sizeof name);
		memcpy(p + 2, name, sizeof name);
	}
	*cbRes = size;
	return 0;
}

/* ---- ncrypt.dll ---- */

uint32_t NCryptOpenStorageProvider(void **provider, const uint16_t *name, uint32_t flags)
{
	(void)name; (void)flags;
	if (!ensure_ek())
		return NTE_FAIL;
	*provider = &provider_handle;
	return 0;
}

uint32_t NCryptOpenKey(void *provider, void **key, const uint16_t *name, uint32_t legacySpec, uint32_t flags)
{
	(void)provider; (void)legacySpec; (void)flags;
	struct key *k = find_key(name);
	if (!k)
		return NTE_BAD_KEYSET;
	*key = k;
	return 0;
}

uint32_t NCryptFreeObject(void *object)
{
	(void)object;
	return 0;
}

uint32_t NCryptGetProperty(void *object, const uint16_t *property, unsigned char *out, uint32_t cbOut,
			   uint32_t *result, uint32_t flags)
{
	(void)flags;
	if (u16eq_ascii(property, "PCP_EKCERT"))
		return ensure_ek() ? copy_out(ek_cert, ek_cert_len, out, cbOut, result) : NTE_FAIL;
	if (u16eq_ascii(property, "PCP_TPM12_IDACTIVATION") && object != &provider_handle) {
		struct key *k = object;
		if (!k->secret_len)
			return NTE_BAD_DATA;
		return copy_out(k->secret, k->secret_len, out, cbOut, result);
	}
	return NTE_NOT_SUPPORTED;
}

/*
 * Activation: blob = TPM2B credential || TPM2B encrypted secret. The credential must be SHA-256 of
 * this AIK's SubjectPublicKeyInfo; the secret is decrypted with the EK (RSA-OAEP, SHA-256).
 */
uint32_t NCryptSetProperty(void *object, const uint16_t *property, const unsigned char *in, uint32_t cbIn,
			   uint32_t flags)
{
	(void)flags;
	if (!u16eq_ascii(property, "PCP_TPM12_IDACTIVATION") || object == &provider_handle)
		return NTE_NOT_SUPPORTED;
	struct key *k = object;
	if (cbIn < 2 || cbIn < 4 + get_u16be(in))
		return NTE_BAD_DATA;
	uint32_t credLen = get_u16be(in);
	const unsigned char *cred = in + 2;
	uint32_t secretLen = get_u16be(in + 2 + credLen);
	const unsigned char *enc = in + 4 + credLen;
	if (4 + credLen + secretLen > cbIn || credLen != 32 || !ensure_ek())
		return NTE_BAD_DATA;

	unsigned char *der, digest[32];
	int derLen = spki(k->pkey, &der);
	SHA256(der, derLen, digest);
	OPENSSL_free(der);
	if (memcmp(digest, cred, 32))
		return NTE_BAD_DATA;

	size_t outLen = sizeof k->secret;
	EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(ek, NULL);
	int ok = ctx && EVP_PKEY_decrypt_init(ctx) > 0 &&
		 EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_OAEP_PADDING) > 0 &&
		 EVP_PKEY_CTX_set_rsa_oaep_md(ctx, EVP_sha256()) > 0 &&
		 EVP_PKEY_CTX_set_rsa_mgf1_md(ctx, EVP_sha256()) > 0 &&
		 EVP_PKEY_decrypt(ctx, k->secret, &outLen, enc, secretLen) > 0;
	EVP_PKEY_CTX_free(ctx);
	k->secret_len = ok ? outLen : 0;
	return ok ? 0 : NTE_BAD_DATA;
}

/* paddingInfo points to a BCRYPT_PKCS1_PADDING_INFO: a pointer to the hash's UTF-16 name. */
uint32_t NCryptSignHash(void *key, void *paddingInfo, const unsigned char *hash, uint32_t cbHash,
			unsigned char *sig, uint32_t cbSig, uint32_t *result, uint32_t flags)
{
	(void)flags;
	struct key *k = key;
	const uint16_t *alg = paddingInfo ? *(const uint16_t **)paddingInfo : NULL;
	const EVP_MD *md = !alg ? NULL :
		u16eq_ascii(alg, "SHA1") ? EVP_sha1() :
		u16eq_ascii(alg, "SHA256") ? EVP_sha256() :
		u16eq_ascii(alg, "SHA384") ? EVP_sha384() :
		u16eq_ascii(alg, "SHA512") ? EVP_sha512() : NULL;
	if (!md)
		return NTE_NOT_SUPPORTED;
	size_t len = EVP_PKEY_get_size(k->pkey);
	*result = len;
	if (!sig)
		return 0;
	if (cbSig < len)
		return NTE_BUFFER_TOO_SMALL;
	if (!sign_digest(k->pkey, md, hash, cbHash, sig, &len))
		return NTE_BAD_DATA;
	*result = len;
	return 0;
}

/* ---- TpmAtt.dll ---- */

/* pub gets a BCRYPT_RSAKEY_BLOB: the RSA1 header, then the exponent and the modulus. */
uint32_t PcpToolCreateKey(void *provider, const uint16_t *name, void **key, unsigned char *pub,
			  uint32_t cbPub, uint32_t *result)
{
	(void)provider;
	struct key *k = create_key(name);
	if (!k)
		return NTE_FAIL;
	*key = k;
	unsigned char blob[24 + 4 + 256];
	BIGNUM *e = NULL;
	EVP_PKEY_get_bn_param(k->pkey, OSSL_PKEY_PARAM_RSA_E, &e);
	int eLen = BN_bn2bin(e, blob + 24);
	BN_free(e);
	if (!modulus(k->pkey, blob + 24 + eLen, 256))
		return NTE_FAIL;
	put_u32le(blob, RSA1_MAGIC);
	put_u32le(blob + 4, 2048);
	put_u32le(blob + 8, eLen);
	put_u32le(blob + 12, 256);
	put_u32le(blob + 16, 0);
	put_u32le(blob + 20, 0);
	return copy_out(blob, 24 + eLen + 256, pub, cbPub, result);
}

/*
 * idBinding: TPM2B SubjectPublicKeyInfo, TPM2B creation info (the name in UTF-8), TPM2B creation
 * attestation (SHA-256 of the SubjectPublicKeyInfo), then the AIK's signature over the attestation.
 */
uint32_t PcpToolCreateAIK(void *provider, const uint16_t *name, void **key, unsigned char *idBinding,
			  uint32_t cbId, uint32_t *idResult, unsigned char *aikPub, uint32_t cbPub,
			  uint32_t *pubResult)
{
	(void)provider;
	struct key *k = create_key(name);
	if (!k)
		return NTE_FAIL;
	*key = k;

	size_t n = u16len(name), nameLen = 0;
	unsigned char *utf8 = malloc(3 * n + 1);
	for (size_t i = 0; i < n; i++) {
		uint32_t c = name[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
			c = 0x10000 + ((c - 0xD800) << 10) + (name[++i] - 0xDC00);
		if (c < 0x80) {
			utf8[nameLen++] = c;
		} else if (c < 0x800) {
			utf8[nameLen++] = 0xC0 | c >> 6;
			utf8[nameLen++] = 0x80 | (c & 0x3F);
		} else if (c < 0x10000) {
			utf8[nameLen++] = 0xE0 | c >> 12;
			utf8[nameLen++] = 0x80 | (c >> 6 & 0x3F);
			utf8[nameLen++] = 0x80 | (c & 0x3F);
		} else {
			utf8[nameLen++] = 0xF0 | c >> 18;
			utf8[nameLen++] = 0x80 | (c >> 12 & 0x3F);
			utf8[nameLen++] = 0x80 | (c >> 6 & 0x3F);
			utf8[nameLen++] = 0x80 | (c & 0x3F);
		}
	}

	unsigned char *der, digest[32], sig[512];
	size_t sigLen = sizeof sig;
	int derLen = spki(k->pkey, &der);
	SHA256(der, derLen, digest);
	uint32_t status = NTE_FAIL;
	if (sign_sha256(k->pkey, digest, sizeof digest, sig, &sigLen)) {
		uint32_t total = 6 + derLen + nameLen + sizeof digest + sigLen;
		unsigned char *blob = malloc(total), *p = blob;
		put_u16be(p, derLen);
		memcpy(p + 2, der, derLen);
		p += 2 + derLen;
		put_u16be(p, nameLen);
		memcpy(p + 2, utf8, nameLen);
		p += 2 + nameLen;
		put_u16be(p, sizeof digest);
		memcpy(p + 2, digest, sizeof digest);
		memcpy(p + 2 + sizeof digest, sig, sigLen);
		status = copy_out(blob, total, idBinding, cbId, idResult);
		if (!status)
			status = copy_out(der, derLen, aikPub, cbPub, pubResult);
		free(blob);
	}
	OPENSSL_free(der);
	free(utf8);
	return status;
}

/*
 * attestation = SHA-256(key's SubjectPublicKeyInfo) || nonce, signed by the AIK; the key blob is a
 * 24-byte header then the public area (TPM2B SubjectPublicKeyInfo). All three follow a 24-byte
 * header that gives their lengths.
 */
uint32_t TpmAttGenerateKeyAttestation(void *aik, void *key, const unsigned char *nonce, uint32_t cbNonce,
				      unsigned char *out, uint32_t cbOut, uint32_t *result)
{
	struct key *a = aik, *k = key;
	unsigned char *der, sig[512];
	size_t sigLen = sizeof sig;
	int derLen = spki(k->pkey, &der);
	uint32_t attLen = 32 + cbNonce, blobLen = 24 + 2 + derLen;
	uint32_t total = 24 + attLen + (uint32_t)EVP_PKEY_get_size(a->pkey) + blobLen;
	unsigned char *buf = malloc(total), *att = buf + 24;

	SHA256(der, derLen, att);
	if (cbNonce)
		memcpy(att + 32, nonce, cbNonce);
	uint32_t status = NTE_FAIL;
	if (sign_sha256(a->pkey, att, attLen, sig, &sigLen)) {
		total = 24 + attLen + sigLen + blobLen;
		unsigned char *p = att + attLen;
		memcpy(p, sig, sigLen);
		p += sigLen;
		put_u32le(p, KEY_BLOB_MAGIC);
		put_u32le(p + 4, 24);
		put_u32le(p + 8, 1);
		put_u32le(p + 12, 0);
		put_u32le(p + 16, 2 + derLen);
		put_u32le(p + 20, 0);
		put_u16be(p + 24, derLen);
		memcpy(p + 26, der, derLen);
		put_u32le(buf, ATTESTATION_MAGIC);
		put_u32le(buf + 4, 2);
		put_u32le(buf + 8, 24);
		put_u32le(buf + 12, attLen);
		put_u32le(buf + 16, sigLen);
		put_u32le(buf + 20, blobLen);
		status = copy_out(buf, total, out, cbOut, result);
	}
	free(buf);
	OPENSSL_free(der);
	return status;
}
