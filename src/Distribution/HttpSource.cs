/*
 * Fetches update files relative to a base folder address over HTTPS, with plain HTTP allowed only
 * on loopback. Each call builds a request through Request, which resolves the path with Resolve,
 * sets timeouts, user agent and extra headers, and disables redirects; EnsureOk then rejects any
 * status other than 200. Describe rethrows network errors as IOException naming the source and the
 * path. Exists uses HEAD, ReadAll buffers in memory up to MaxSmallFileBytes, and Download streams
 * to a .part file renamed at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace PrestaConnect.Updater.Distribution
{
    /// <summary>
    /// Source HTTP(S). <paramref name="baseUri"/> designe un dossier distant : chaque fichier se resout
    /// relativement a cette adresse, jamais au-dessus d'elle.
    /// </summary>
    public class HttpSource : IUpdateSource
    {
        private readonly Uri _base;

        /// <summary>En-tetes ajoutes a chaque requete.</summary>
        public Dictionary<string, string> Headers { get; private set; }

        /// <summary>
        /// Used both as the overall request timeout and as the stream read/write timeout; 30
        /// seconds by default.
        /// </summary>
        public int TimeoutMs { get; set; }
        public long MaxSmallFileBytes { get; set; }   // limite de ReadAll : garde contre les reponses demesurees

        public HttpSource(Uri baseUri)
        {
            // HTTPS exige, SAUF boucle locale (127.0.0.1 / localhost) pour les essais hors ligne.
            if (baseUri.Scheme != Uri.UriSchemeHttps && !baseUri.IsLoopback)
                throw new InvalidOperationException("Source non securisee refusee (" + baseUri.Scheme + ") : HTTPS obligatoire, seule la boucle locale est tolere (essais).");
            string s = baseUri.AbsoluteUri;
            _base = new Uri(s.EndsWith("/") ? s : s + "/");
            Headers = new Dictionary<string, string>();
            TimeoutMs = 30000;
            MaxSmallFileBytes = 20 * 1024 * 1024;     // 20 Mo
            // Adds TLS 1.2 to the process-wide ServicePointManager setting and keeps the protocols
            // already enabled.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }   // Tls12 non supporte : protocoles par defaut
            catch (NotSupportedException) { }
        }

        /// <summary>Origine de la source (diagnostics).</summary>
        public string Description { get { return _base.ToString(); } }

        private Uri Resolve(string rel)
        {
            var u = new Uri(_base, rel);      // resolution relative a la source, jamais au-dessus d'elle
            if (!u.AbsoluteUri.StartsWith(_base.AbsoluteUri, StringComparison.Ordinal))
                throw new InvalidDataException("Chemin hors de la source : " + rel);
            return u;
        }

        /// <summary>
        /// Leve une IOException si la reponse n'est pas 200 ; une redirection n'est pas suivie
        /// et son adresse cible est indiquee dans le message.
        /// </summary>
        private void EnsureOk(HttpWebResponse resp, string rel)
        {
            if (resp.StatusCode == HttpStatusCode.OK) return;
            string desc = "HTTP " + ((int)resp.StatusCode) + " " + resp.StatusDescription;
            // 3xx responses reach this point because redirects are disabled; the Location target
            // is shown so that the base address can be corrected.
            if ((int)resp.StatusCode >= 300 && (int)resp.StatusCode < 400)
                desc += " (redirection vers " + resp.Headers["Location"] + " non suivie : utiliser directement l'adresse finale en https)";
            throw new IOException("Source " + _base + " : echec pour " + rel + " (" + desc + ").");
        }

        private HttpWebRequest Request(string rel, string method)
        {
            var req = (HttpWebRequest)WebRequest.Create(Resolve(rel));
            req.Method = method;
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            req.UserAgent = "PrestaConnectUpdater/" + typeof(HttpSource).Assembly.GetName().Version;
            req.AllowAutoRedirect = false;   // redirections non suivies : signalees par EnsureOk
            // Headers are copied when each request is built, so later changes to Headers apply to
            // later calls.
            foreach (var h in Headers) req.Headers[h.Key] = h.Value;
            return req;
        }

        public bool Exists(string rel)
        {
            try
            {
                using (var resp = (HttpWebResponse)Request(rel, "HEAD").GetResponse())
                {
                    // Any 3xx makes EnsureOk throw an IOException rather than counting as present
                    // or absent; other non-error statuses besides 200 return false.
                    if ((int)resp.StatusCode >= 300 && (int)resp.StatusCode < 400) EnsureOk(resp, rel);   // 3xx != "fichier present"
                    return resp.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (WebException ex)
            {
                var resp = ex.Response as HttpWebResponse;
                // 404 is the only error status treated as absent; other failures, including
                // timeouts, become IOException.
                if (resp != null && resp.StatusCode == HttpStatusCode.NotFound) return false;
                throw Describe(ex, rel);
            }
        }

        public byte[] ReadAll(string rel)
        {
            try
            {
                using (var resp = (HttpWebResponse)Request(rel, "GET").GetResponse())
                using (var s = resp.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    EnsureOk(resp, rel);
                    byte[] buffer = new byte[81920];
                    int n;
                    while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, n);
                        // Checked after each chunk, so at most one buffer beyond the limit is read
                        // before giving up; the limit is 20 MB unless changed.
                        if (ms.Length > MaxSmallFileBytes) throw new InvalidDataException("Reponse trop volumineuse pour " + rel + " : abandon.");
                    }
                    return ms.ToArray();
                }
            }
            catch (WebException ex) { throw Describe(ex, rel); }
        }

        public void Download(string rel, string dest, Action<long, long> progress)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dest)));
            string tmp = dest + ".part";
            // On a WebException the partial .part file is deleted before the error is rethrown
            // through Describe.
            try
            {
                using (var resp = (HttpWebResponse)Request(rel, "GET").GetResponse())
                using (var s = resp.GetResponseStream())
                using (var o = File.Create(tmp))
                {
                    EnsureOk(resp, rel);
                    // ContentLength is -1 when the server does not send it, so progress may then
                    // report a total of -1.
                    long total = resp.ContentLength, done = 0;
                    byte[] buffer = new byte[81920];
                    int n;
                    while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        o.Write(buffer, 0, n);
                        done += n;
                        if (progress != null) progress(done, total);
                    }
                }
            }
            catch (WebException ex) { try { File.Delete(tmp); } catch { } throw Describe(ex, rel); }
            // Reached only after a complete copy; dest is then replaced by the finished .part
            // file.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
        }

        private Exception Describe(WebException ex, string rel)
        {
            var resp = ex.Response as HttpWebResponse;
            // With a response, the HTTP status is shown; otherwise the WebExceptionStatus, such as
            // Timeout, and the message are shown. The original exception is kept as the inner
            // exception.
            string what = resp != null ? "HTTP " + ((int)resp.StatusCode) + " " + resp.StatusDescription : ex.Status + " : " + ex.Message;
            return new IOException("Source " + _base + " : echec pour " + rel + " (" + what + ").", ex);
        }
    }
}
