/*
 * Signs files and checks their detached signatures with RSA-SHA256 PKCS#1 v1.5. GenerateKeyPair
 * creates a password-protected PFX and a public-key JSON, and can also append the key to a trust
 * file. LoadPrivateKey reopens that PFX, and Sign or SignFile write a JSON signature carrying the
 * algorithm name, the key identifier and the Base64 signature. Verify reads that JSON, looks the
 * identifier up in a TrustStore and checks the data against the stored public key. KeyIdOf is the
 * single source of key identifiers, so signing, verification and the trust store all compare the
 * same 16-character value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PrestaConnect.Updater.Signing
{
    /// <summary>
    /// Verification d'integrite des paquets de mise a jour.
    ///
    /// Choix cryptographique : RSA-SHA256 PKCS#1 v1.5 via <c>RSACng</c>, signature detachee au format JSON.
    /// </summary>
    public static class Signer
    {
        /// <summary>
        /// Verify rejects any signature file whose Algorithm field is not exactly this string.
        /// </summary>
        public const string AlgorithmName = "RSA-SHA256-PKCS1";
        public const int KeySizeBits = 3072;

        /// <summary>Empreinte de cle : 16 premiers caracteres du SHA-256 de (module RSA concatene a l'exposant).</summary>
        public static string KeyIdOf(RSAParameters publicKey)
        {
            // The identifier depends only on the public part, so the private key and the published
            // public key yield the same value.
            using (SHA256 sha = SHA256.Create())
            {
                // Example: a 3072-bit modulus is 384 bytes; with exponent 65537 exported as three
                // bytes, the hashed buffer is 387 bytes.
                byte[] material = new byte[publicKey.Modulus.Length + publicKey.Exponent.Length];
                Buffer.BlockCopy(publicKey.Modulus, 0, material, 0, publicKey.Modulus.Length);
                Buffer.BlockCopy(publicKey.Exponent, 0, material, publicKey.Modulus.Length, publicKey.Exponent.Length);
                // The hash is rendered as lowercase hex without dashes and cut to its first 16
                // characters, that is, the first 8 bytes of the digest.
                return BitConverter.ToString(sha.ComputeHash(material)).Replace("-", "").ToLowerInvariant().Substring(0, 16);
            }
        }

        public static string KeyIdOfXml(string publicKeyXml)
        {
            using (RSACng rsa = new RSACng())
            {
                // Used by TrustStore to recompute the identifier of a declared key; malformed XML
                // makes the import throw, which the caller catches.
                rsa.FromXmlString(publicKeyXml);
                return KeyIdOf(rsa.ExportParameters(false));
            }
        }

        /// <summary>
        /// Genere une nouvelle paire. La cle privee (PKCS#12 chiffre) et la cle publique sont ecrites dans
        /// <paramref name="outDir"/>. Ne remplace jamais une cle existante : une cle perdue ou remplacee
        /// invalide definitivement les paquets deja signes.
        /// </summary>
        public static string GenerateKeyPair(string outDir, string password, string trustFile, out string pfxPath, out string publicPath)
        {
            // Rejects an empty password or one shorter than 8 characters before anything is
            // written to disk.
            if (string.IsNullOrEmpty(password) || password.Length < 8) throw new ArgumentException("Mot de passe requis (8 caracteres minimum) : --password ou variable d'environnement PRESTACONNECT_SIGN_PASSWORD.");
            Directory.CreateDirectory(outDir);
            pfxPath = Path.Combine(outDir, "renbevo-update.pfx");
            publicPath = Path.Combine(outDir, "renbevo-update.public.json");
            // If either output file is already present, nothing is written and no key is
            // generated.
            if (File.Exists(pfxPath) || File.Exists(publicPath)) throw new IOException("Une cle existe deja dans " + outDir + " : elle n'est jamais ecrasee (une cle perdue ou remplacee invalide tous les paquets signes).");

            using (RSACng rsa = new RSACng(KeySizeBits))
            {
                CertificateRequest request = new CertificateRequest("CN=Renbevo PrestaConnect Update Signing", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The start of validity is set five minutes in the past, so the certificate is
                // already valid on a clock that runs slightly behind.
                DateTimeOffset notBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
                DateTimeOffset notAfter = DateTimeOffset.UtcNow.AddYears(15);
                byte[] pfx;
                // The PFX holds the self-signed certificate together with the private key,
                // encrypted with the given password; the certificate itself is valid for 15 years.
                using (X509Certificate2 cert = request.CreateSelfSigned(notBefore, notAfter)) pfx = cert.Export(X509ContentType.Pfx, password);
                File.WriteAllBytes(pfxPath, pfx);

                string keyId = KeyIdOf(rsa.ExportParameters(false));
                TrustedKey key = new TrustedKey { KeyId = keyId, PublicKeyXml = rsa.ToXmlString(false), Comment = "Renbevo PrestaConnect - cle de signature des mises a jour (creee le " + DateTime.Now.ToString("yyyy-MM-dd") + ")" };
                // The public file is itself a trust file holding only this key, so
                // TrustStore.AddFile can load it.
                File.WriteAllBytes(publicPath, JsonUtil.ToBytes(JsonUtil.Serialize(new TrustFile { Keys = { key } })));
                if (!string.IsNullOrEmpty(trustFile))
                {
                    TrustFile existing = File.Exists(trustFile) ? JsonUtil.Deserialize<TrustFile>(File.ReadAllBytes(trustFile)) : new TrustFile();
                    // The deserialized object may carry a null Keys list, so it is replaced before
                    // the new key is added.
                    if (existing.Keys == null) existing.Keys = new List<TrustedKey>();
                    // The key is appended without checking for an existing entry; TrustStore later
                    // keeps only the first entry per identifier.
                    existing.Keys.Add(key);
                    File.WriteAllBytes(trustFile, JsonUtil.ToBytes(JsonUtil.Serialize(existing)));
                }
                return keyId;
            }
        }

        public static RSA LoadPrivateKey(string pfxPath, string password)
        {
            if (!File.Exists(pfxPath)) throw new FileNotFoundException("Cle de signature introuvable : " + pfxPath);
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("Mot de passe de la cle requis : --password ou variable d'environnement PRESTACONNECT_SIGN_PASSWORD.");
            try
            {
                // EphemeralKeySet loads the private key in memory only, without writing it to the
                // machine or user key store.
                using (X509Certificate2 cert = new X509Certificate2(pfxPath, password, X509KeyStorageFlags.EphemeralKeySet))
                {
                    RSA key = cert.GetRSAPrivateKey();
                    // This exception is caught below and rewrapped like a wrong-password failure.
                    if (key == null) throw new CryptographicException("Le fichier ne contient pas de cle privee RSA.");
                    return key;
                }
            }
            catch (CryptographicException ex)
            {
                // Every CryptographicException, whether from a wrong password, a corrupt file or a
                // missing key, surfaces as an InvalidOperationException that keeps the original as
                // its inner exception.
                throw new InvalidOperationException("Cle de signature illisible (mot de passe incorrect ?) : " + ex.Message, ex);
            }
        }

        /// <summary>Produit le contenu JSON de la signature detachee.</summary>
        public static byte[] Sign(byte[] data, RSA privateKey)
        {
            // The signature covers the raw bytes exactly as given; any later change to them makes
            // Verify fail.
            byte[] signature = privateKey.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The identifier is taken from the public half of the signing key, matching what
            // TrustStore computes from the published XML.
            SignatureFile file = new SignatureFile { Algorithm = AlgorithmName, KeyId = KeyIdOf(privateKey.ExportParameters(false)), Signature = Convert.ToBase64String(signature) };
            return JsonUtil.ToBytes(JsonUtil.Serialize(file));
        }

        /// <summary>Verifie a l'aide du magasin de cles de confiance.</summary>
        public static SignatureCheck Verify(byte[] data, byte[] signatureJson, TrustStore trust)
        {
            SignatureFile file;
            // Any failure while parsing is turned into a failed result, so malformed input does
            // not make Verify throw.
            try { file = JsonUtil.Deserialize<SignatureFile>(signatureJson); }
            catch (Exception) { return Fail(null, "fichier de signature illisible"); }
            // Checks run in order: readable JSON, supported algorithm and fields present, trusted
            // key, valid Base64, then the cryptographic check; the first failure is returned with
            // its reason.
            if (file == null || file.Algorithm != AlgorithmName || string.IsNullOrEmpty(file.Signature) || string.IsNullOrEmpty(file.KeyId)) return Fail(file == null ? null : file.KeyId, "fichier de signature incomplet ou d'un algorithme non pris en charge");
            // The lookup ignores case, and only keys that passed TrustStore's identifier check can
            // be found.
            TrustedKey key = trust.Find(file.KeyId);
            if (key == null) return Fail(file.KeyId, "signe par une cle (" + file.KeyId + ") qui ne fait pas partie des cles de confiance de l'Updater");
            byte[] sig;
            try { sig = Convert.FromBase64String(file.Signature); }
            catch (FormatException) { return Fail(file.KeyId, "signature mal encodee"); }
            using (RSACng rsa = new RSACng())
            {
                rsa.FromXmlString(key.PublicKeyXml);
                return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) ? new SignatureCheck { Valid = true, KeyId = file.KeyId } : Fail(file.KeyId, "le contenu ne correspond pas a la signature (fichier modifie ?)");
            }
        }

        /// <summary>
        /// The key identifier is null when the signature file could not be read.
        /// </summary>
        private static SignatureCheck Fail(string keyId, string reason) => new SignatureCheck { Valid = false, KeyId = keyId, Reason = reason };

        /// <summary>Chemin conventionnel du fichier de signature detachee d'un fichier signe.</summary>
        public static string SignaturePathFor(string signedFile) => signedFile + ".sig";

        public static string SignFile(string file, RSA privateKey)
        {
            string sigPath = SignaturePathFor(file);
            // The whole file is read into memory, and an existing .sig file is overwritten.
            File.WriteAllBytes(sigPath, Sign(File.ReadAllBytes(file), privateKey));
            return sigPath;
        }
    }
}
