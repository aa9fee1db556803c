/*
 * Builds the set of public keys that Verify accepts, from the embedded JSON resource and from any
 * local trust files added later. Each entry is checked by recomputing its identifier from the key
 * XML with Signer.KeyIdOfXml; mismatched or unreadable entries are skipped and described in
 * Problems instead of throwing. Identifiers are compared without regard to case, and the first key
 * loaded for an identifier is the one kept. Current caches the store loaded from the resource
 * until Reset is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace PrestaConnect.Updater.Signing
{
    [DataContract]
    public class TrustedKey
    {
        [DataMember(Order = 1)] public string KeyId { get; set; }
        [DataMember(Order = 2)] public string PublicKeyXml { get; set; }
        [DataMember(Order = 3)] public string Comment { get; set; }
    }

    [DataContract]
    public class TrustFile
    {
        /// <summary>
        /// Deserialization can leave this list null, so readers test for null despite the
        /// initializer.
        /// </summary>
        [DataMember(Order = 1)] public List<TrustedKey> Keys { get; set; } = new List<TrustedKey>();
    }

    /// <summary>
    /// Cles de confiance de l'Updater : cles integrees (ressource EmbeddedResource
    /// <c>PrestaConnect.Updater.trusted-keys.json</c>) et cles ajoutees depuis des fichiers locaux.
    ///
    /// A identifiant egal, la premiere cle chargee est conservee : les cles integrees, chargees en premier,
    /// priment sur une cle externe de meme identifiant.
    /// </summary>
    public class TrustStore
    {
        public const string EmbeddedResourceName = "PrestaConnect.Updater.trusted-keys.json";

        /// <summary>
        /// Set on the first read of Current and cleared by Reset.
        /// </summary>
        private static TrustStore _current;
        /// <summary>Magasin charge au premier usage a partir des cles integrees, chacune validee (l'identifiant doit correspondre a la cle).</summary>
        public static TrustStore Current => _current ?? (_current = LoadEmbedded());
        /// <summary>
        /// The next read of Current reloads the embedded resource.
        /// </summary>
        public static void Reset() => _current = null;

        public List<TrustedKey> Keys { get; } = new List<TrustedKey>();
        /// <summary>
        /// Collects load errors and skipped entries as text; loading goes on after each one.
        /// </summary>
        public List<string> Problems { get; } = new List<string>();

        /// <summary>Vrai si au moins une cle de confiance est enregistree (magasin operationnel).</summary>
        public bool Enforced => Keys.Count > 0;

        public static TrustStore LoadEmbedded()
        {
            TrustStore trust = new TrustStore();
            Assembly asm = typeof(TrustStore).Assembly;
            using (Stream s = asm.GetManifestResourceStream(EmbeddedResourceName))
            {
                // A missing resource leaves the store empty, so Enforced is false and Find returns
                // null for every identifier.
                if (s == null) trust.Problems.Add("Ressource " + EmbeddedResourceName + " absente de l'Updater.");
                else
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        trust.AddJson(ms.ToArray(), "ressource integree");
                    }
                }
            }
            return trust;
        }

        public void AddFile(string path) => AddJson(File.ReadAllBytes(path), path);

        private void AddJson(byte[] json, string origin)
        {
            TrustFile file;
            try { file = JsonUtil.Deserialize<TrustFile>(json); }
            catch (Exception ex) { Problems.Add("Cles de confiance illisibles (" + origin + ") : " + ex.Message); return; }
            // An empty document or one without a key list adds nothing and records no problem.
            if (file == null || file.Keys == null) return;
            foreach (TrustedKey k in file.Keys)
            {
                // Entries with no key XML are skipped silently, without a problem being recorded.
                if (k == null || string.IsNullOrWhiteSpace(k.PublicKeyXml)) continue;
                string computed;
                try { computed = Signer.KeyIdOfXml(k.PublicKeyXml); }
                catch (Exception ex) { Problems.Add("Cle de confiance invalide (" + origin + ") : " + ex.Message); continue; }
                // Example: an entry declaring identifier A whose XML hashes to B is rejected, so a
                // copied key cannot be filed under another key's identifier.
                if (!string.Equals(computed, k.KeyId, StringComparison.OrdinalIgnoreCase))
                {
                    Problems.Add("Cle de confiance incoherente (" + origin + ") : identifiant " + k.KeyId + " different de celui de la cle (" + computed + ") : ignoree.");
                    continue;
                }
                // The first key loaded for an identifier wins, so embedded keys, loaded first,
                // take precedence over file keys.
                if (Keys.Any(x => string.Equals(x.KeyId, computed, StringComparison.OrdinalIgnoreCase))) continue;
                // The stored identifier is the computed one, which is always lowercase, rather
                // than the declared spelling.
                Keys.Add(new TrustedKey { KeyId = computed, PublicKeyXml = k.PublicKeyXml, Comment = k.Comment });
            }
        }

        /// <summary>
        /// Matching ignores case; returns null when no key has that identifier.
        /// </summary>
        public TrustedKey Find(string keyId) => Keys.FirstOrDefault(k => string.Equals(k.KeyId, keyId, StringComparison.OrdinalIgnoreCase));
    }
}
