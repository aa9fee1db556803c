// Stand-in for Windows CNG's RSACng (System.Security.Cryptography), which Mono does not implement:
// compiled into the updater only off Windows. The RSA work is done by RSACryptoServiceProvider,
// which under Mono makes a key of the size asked (RSA.Create(size) gives 1024 bits whatever the size).
using System.Security.Cryptography;

namespace PrestaConnect.Updater.Signing
{
    public sealed class RSACng : RSA
    {
        private readonly RSA _rsa;

        public RSACng()
        {
            _rsa = RSA.Create();
            KeySizeValue = _rsa.KeySize;
        }

        public RSACng(int keySize)
        {
            _rsa = new RSACryptoServiceProvider(keySize);
            KeySizeValue = _rsa.KeySize;
        }

        public override RSAParameters ExportParameters(bool includePrivateParameters) => _rsa.ExportParameters(includePrivateParameters);

        public override void ImportParameters(RSAParameters parameters)
        {
            _rsa.ImportParameters(parameters);
            KeySizeValue = _rsa.KeySize;
        }

        protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
        {
            using (var hash = HashAlgorithm.Create(hashAlgorithm.Name)) return hash.ComputeHash(data, offset, count);
        }

        public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) =>
            _rsa.VerifyHash(hash, signature, hashAlgorithm, padding);

        protected override void Dispose(bool disposing)
        {
            if (disposing) _rsa.Dispose();
            base.Dispose(disposing);
        }
    }
}
