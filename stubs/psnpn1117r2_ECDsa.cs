// Stand-in for System.Security.Cryptography.ECDsa, compiled only by the non-Windows build: Mono's
// ECDsa.Create(ECParameters) throws NotImplementedException. Inside this namespace it is found
// before the System one. BouncyCastle checks the signature, over the curve and hash the call names.
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace psnpn1117r2_test
{
    internal sealed class ECDsa : IDisposable
    {
        private readonly ECPublicKeyParameters key;

        private ECDsa(ECPublicKeyParameters key) { this.key = key; }

        public static ECDsa Create(ECParameters parameters)
        {
            var oid = new DerObjectIdentifier(parameters.Curve.Oid.Value);
            var curve = ECNamedCurveTable.GetByOid(oid);
            var q = curve.Curve.CreatePoint(new BigInteger(1, parameters.Q.X), new BigInteger(1, parameters.Q.Y));
            return new ECDsa(new ECPublicKeyParameters(q, new ECNamedDomainParameters(oid, curve)));
        }

        /// <summary>
        /// The signature is r then s, each as long as the curve's order.
        /// </summary>
        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash)
        {
            var signer = new DsaDigestSigner(new ECDsaSigner(), DigestUtilities.GetDigest(hash.Name), PlainDsaEncoding.Instance);
            signer.Init(false, key);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }

        public void Dispose() { }
    }
}
