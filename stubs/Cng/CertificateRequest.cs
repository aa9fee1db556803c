// Stand-in for System.Security.Cryptography.X509Certificates.CertificateRequest, which throws
// PlatformNotSupportedException under Mono: compiled into the updater only off Windows. It builds
// the self-signed certificate with Mono.Security, and its Export(Pfx, password) writes a
// password-protected PKCS#12 that holds the private key, each private value as a minimal DER INTEGER.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Mono.Security.X509;

namespace PrestaConnect.Updater.Signing
{
    public sealed class CertificateRequest
    {
        private readonly string _subject;
        private readonly RSA _key;
        private readonly HashAlgorithmName _hash;

        public CertificateRequest(string subject, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            _subject = subject;
            _key = key;
            _hash = hashAlgorithm;
        }

        public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
        {
            // Mono.Security signs with a plain RSA holding the same key.
            RSA rsa = RSA.Create();
            rsa.ImportParameters(_key.ExportParameters(true));
            var builder = new X509CertificateBuilder(3)
            {
                SerialNumber = Guid.NewGuid().ToByteArray(),
                IssuerName = _subject,
                SubjectName = _subject,
                NotBefore = notBefore.UtcDateTime,
                NotAfter = notAfter.UtcDateTime,
                SubjectPublicKey = rsa,
                Hash = _hash.Name
            };
            return new SelfSignedCertificate(builder.Sign(rsa), rsa);
        }

        private sealed class SelfSignedCertificate : X509Certificate2
        {
            private readonly byte[] _der;
            private readonly RSA _rsa;

            public SelfSignedCertificate(byte[] der, RSA rsa) : base(der)
            {
                _der = der;
                _rsa = rsa;
            }

            public override byte[] Export(X509ContentType contentType, string password)
            {
                if (contentType != X509ContentType.Pfx) return base.Export(contentType, password);
                var pfx = new PKCS12 { Password = password };
                pfx.AddCertificate(new Mono.Security.X509.X509Certificate(_der));
                pfx.AddPkcs8ShroudedKeyBag(new MinimalIntegerRsa(_rsa));
                return pfx.GetBytes();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) _rsa.Dispose();
                base.Dispose(disposing);
            }
        }

        // Under Mono, RSACryptoServiceProvider pads the private values to full length. Mono.Security
        // would write a padded value as a DER INTEGER with a leading zero byte, and Mono's
        // X509Certificate2 then loads the PFX without its key: the zero bytes are left out here.
        private sealed class MinimalIntegerRsa : RSA
        {
            private readonly RSA _rsa;

            public MinimalIntegerRsa(RSA rsa) { _rsa = rsa; }

            public override RSAParameters ExportParameters(bool includePrivateParameters)
            {
                RSAParameters p = _rsa.ExportParameters(includePrivateParameters);
                p.D = Minimal(p.D);
                p.P = Minimal(p.P);
                p.Q = Minimal(p.Q);
                p.DP = Minimal(p.DP);
                p.DQ = Minimal(p.DQ);
                p.InverseQ = Minimal(p.InverseQ);
                return p;
            }

            public override void ImportParameters(RSAParameters parameters) => _rsa.ImportParameters(parameters);

            private static byte[] Minimal(byte[] value) => value.SkipWhile(b => b == 0).ToArray();
        }
    }
}
