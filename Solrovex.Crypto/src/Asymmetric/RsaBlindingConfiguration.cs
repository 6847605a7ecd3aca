/*
 * RSA blinding configuration that stores the blinding factor R as serialized bytes. The instance
 * IsAllowed turns the algorithm's M and R into BigIntegers and defers to the static check. That
 * check throws for invalid data or modulus and returns false for an unsuitable factor. Equality
 * compares only the bytes of R.
 */
using Solrovex.Kernel;
using Solrovex.Crypto.Hash;
using Solrovex.Kernel.Serialization;
using Solrovex.Crypto.Asymmetric.Math;

namespace Solrovex.Crypto.Asymmetric
{
    public class RsaBlindingConfiguration : BlindingConfiguration
    {
        #region RsaBlindingConfiguration

        #region UniversalNode

        [Serialize]
        public byte[] R
        {
            get { return _R; }
            protected set
            {
                // Rejects an R without content. The protected constructor bypasses this and leaves
                // R null.
                ValidationUtils.ArrayHasContent(value, "R");
                _R = value;
            }
        }

        private byte[] _R;

        #endregion

        #region LogicRsaBlind

        public static bool IsAllowed(BigInteger bi, BigInteger m, BigInteger r)
        {
            ValidationUtils.ObjectHasContent(bi, "bi");
            ValidationUtils.ObjectHasContent(m, "m");
            ValidationUtils.ObjectHasContent(r, "r");

            // Out-of-range data or modulus throws an exception; only an unsuitable r yields false.
            if (bi <= 1)
                throw new ValidationException("Blinding is not allowed because the data to blind is smaller than or equal with 1.",
                    null, "bi");

            if (m <= 1)
                throw new ValidationException("Blinding is not allowed because the module of the RSA algorithm is smaller than or equal with 1.",
                    null, "m");

            if (bi >= m)
                throw new ValidationException("Blinding is not allowed because the data to blind is greater than or equal with the module of the RSA algorithm.",
                    null, "bi");

            // Returns true when r is coprime to both m and bi, 1 < r < m, and r differs from bi.
            // For example, with m=15 and bi=7, r=4 passes (both gcds are 1), while r=5 fails
            // because gcd(15,5)=5.
            return m.Gcd(r) == 1 &&
                m > r &&
                bi.Gcd(r) == 1 &&
                bi != r && 
                r > 1;
        }

        #endregion

        #region MethodEquality

        public override bool Equals(BlindingConfiguration blindingConfiguration)
        {
            // The argument is type-checked before the cast; equality then depends only on R's
            // bytes.
            ValidationUtils.ObjectType<RsaBlindingConfiguration>(blindingConfiguration, nameof(blindingConfiguration));
            var rsaBlindingConfiguration = (RsaBlindingConfiguration)blindingConfiguration;
            return BufferUtils.Equals(this.R, rsaBlindingConfiguration.R);
        }

        #endregion

        #region MethodIndication

        public override bool IsAllowed(BigInteger bi, AsymmAlg asymmAlg)
        {
            ValidationUtils.ObjectType<RsaAlg>(asymmAlg, nameof(asymmAlg));
            var rsaAlg = (RsaAlg)asymmAlg;
            // R is rebuilt from the stored bytes on each call.
            return IsAllowed(bi, new BigInteger(rsaAlg.M), new BigInteger(this.R));
        }

        #endregion

        #region MethodConstructor

        protected RsaBlindingConfiguration()
        {

        }

        public RsaBlindingConfiguration(BigInteger r)
        {
            // Stores r as bytes; the instance IsAllowed turns them back into a BigInteger.
            this.R = r.GetBytes();
        }

        #endregion

        #endregion
    }
}
