/*
 * Implements RSA keys and raw RSA arithmetic on top of AsymmAlg. Each key parameter is held twice:
 * as a byte array behind a size-checked, serializable property, and as a cached BigInteger used
 * for the arithmetic. The setters do not refresh the cache, so every change to the arrays must be
 * followed by BuffersToBigIntegers, as Deserialized and CopyPublicKeyTo do. GenerateKeyPair goes
 * the other way, filling the BigIntegers first and then copying them out through
 * BigIntegersToBuffers. Private-key processing blinds its input with a random factor, while
 * encryption, decryption and signing are handed to padding objects that receive this instance.
 */
using System;
using Solrovex.Crypto.Asymmetric.Math;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Crypto.Asymmetric;

public abstract class RsaAlg : AsymmAlg
{
    /// <summary>
    /// Public exponent used when GenerateKeyPair is asked for an exponent below 3.
    /// </summary>
    public const int ExponentDef = 0x10001;
    /// <summary>
    /// Cached numeric forms of the byte arrays below. They are null whenever the matching array is
    /// null or empty.
    /// </summary>
    private BigInteger DBigInteger;
    private BigInteger DPBigInteger;
    private BigInteger DQBigInteger;
    private BigInteger PBigInteger;
    private BigInteger QBigInteger;
    private BigInteger QIBigInteger;
    private BigInteger MBigInteger;
    private BigInteger EBigInteger;
    private byte[] _D;
    private byte[] _DP;
    private byte[] _DQ;
    private byte[] _P;
    private byte[] _Q;
    private byte[] _QI;
    private byte[] _E;
    private byte[] _M;
    public override bool HasPublicKey
    {
        get
        {
            if (E.HasContent())
            {
                return M.HasContent();
            }
            return false;
        }
    }

    public override bool HasPrivateKey => D.HasContent();

    /// <summary>
    /// CRT needs all five of DP, DQ, P, Q and QI. If any is missing, ProcessWithPrivateKey falls
    /// back to the slower exponentiation with D modulo M.
    /// </summary>
    public bool IsCrtPossible
    {
        get
        {
            if (DP.HasContent() && DQ.HasContent() && P.HasContent() && Q.HasContent())
            {
                return QI.HasContent();
            }
            return false;
        }
    }

    /// <summary>
    /// Private parameters may be null or empty, which is how a public-only key deserializes. The
    /// length cap is checked only when there is content.
    /// </summary>
    [Serialize(MustBeDeserialized = false)]
    public byte[] D
    {
        get
        {
            return _D;
        }
        protected set
        {
            if (value.HasContent() && value.Length > 2056)
            {
                throw new ValidationException($"The size of the RSA key parameter is {value.Length}, but the maximum allowed is {2056}.");
            }
            _D = value;
        }
    }

    [Serialize(MustBeDeserialized = false)]
    public byte[] DP
    {
        get
        {
            return _DP;
        }
        protected set
        {
            if (value.HasContent() && value.Length > 1028)
            {
                throw new ValidationException($"The size of the RSA key parameter is {value.Length}, but the maximum allowed is {1028}.");
            }
            _DP = value;
        }
    }

    [Serialize(MustBeDeserialized = false)]
    public byte[] DQ
    {
        get
        {
            return _DQ;
        }
        protected set
        {
            if (value.HasContent() && value.Length > 1028)
            {
                throw new ValidationException($"The size of the RSA key parameter is {value.Length}, but the maximum allowed is {1028}.");
            }
            _DQ = value;
        }
    }

    [Serialize(MustBeDeserialized = false)]
    public byte[] P
    {
        get
        {
            return _P;
        }
        protected set
        {
            if (value.HasContent() && value.Length > 1028)
            {
                throw new ValidationException($"The size of the RSA key parameter is {value.Length}, but the maximum allowed is {1028}.");
            }
            _P = value;
        }
    }

    [Serialize(MustBeDeserialized = false)]
    public byte[] Q
    {
        get
        {
            return _Q;
        }
        protected set
        {
            if (value.HasContent() && value.Length > 1028)
            {
                throw new ValidationException($"The size of the RSA key parameter is {value.Length}, but the maximum allowed is {1028}.");
            }
            _Q = value;
        }
    }

    [Serialize(MustBeDeserialized = false)]
    public byte[] QI
    {
        get
        {
            return _QI;
        }
        protected set
        {
            if (value.HasContent() && value.Length > 1028)
            {
                throw new ValidationException($"The size of the RSA key parameter is {value.Length}, but the maximum allowed is {1028}.");
            }
            _QI = value;
        }
    }

    /// <summary>
    /// E and M are mandatory: null or empty is rejected, and M must be exactly AlgSizeBytes long.
    /// </summary>
    [Serialize]
    public byte[] E
    {
        get
        {
            return _E;
        }
        protected set
        {
            ValidationUtils.ArrayHasContent(value, "E");
            if (value.Length > 2056)
            {
                throw new ValidationException($"The size of the RSA key parameter is {value.Length}, but the maximum allowed is {2056}.");
            }
            _E = value;
        }
    }

    [Serialize]
    public byte[] M
    {
        get
        {
            return _M;
        }
        protected set
        {
            ValidationUtils.ArrayHasContent(value, "M");
            if (value.Length != base.AlgSizeBytes)
            {
                throw new ValidationException($"The size of the RSA key parameter is {value.Length} instead of {base.AlgSizeBytes}.");
            }
            _M = value;
        }
    }

    /// <summary>
    /// Rebuilds the BigInteger caches from the arrays just read. Without this, the arithmetic would
    /// see null or stale values.
    /// </summary>
    protected virtual void Deserialized()
    {
        BuffersToBigIntegers();
    }

    /// <summary>
    /// Writes the backing fields directly, because the E and M setters would reject null. It then
    /// nulls every cache.
    /// </summary>
    private void Clear()
    {
        _D = null;
        _DP = null;
        _DQ = null;
        _P = null;
        _Q = null;
        _QI = null;
        _M = null;
        _E = null;
        BuffersToBigIntegers();
    }

    private void BuffersToBigIntegers()
    {
        DBigInteger = (D.HasContent() ? new BigInteger(D) : null);
        DPBigInteger = (DP.HasContent() ? new BigInteger(DP) : null);
        DQBigInteger = (DQ.HasContent() ? new BigInteger(DQ) : null);
        PBigInteger = (P.HasContent() ? new BigInteger(P) : null);
        QBigInteger = (Q.HasContent() ? new BigInteger(Q) : null);
        QIBigInteger = (QI.HasContent() ? new BigInteger(QI) : null);
        EBigInteger = (E.HasContent() ? new BigInteger(E) : null);
        MBigInteger = (M.HasContent() ? new BigInteger(M) : null);
    }

    /// <summary>
    /// Assigns through the setters, so the size limits apply. The modulus bytes must come out at
    /// exactly AlgSizeBytes, or the M setter throws.
    /// </summary>
    private void BigIntegersToBuffers()
    {
        D = ((DBigInteger != null) ? DBigInteger.GetBytes() : null);
        DP = ((DPBigInteger != null) ? DPBigInteger.GetBytes() : null);
        DQ = ((DQBigInteger != null) ? DQBigInteger.GetBytes() : null);
        P = ((PBigInteger != null) ? PBigInteger.GetBytes() : null);
        Q = ((QBigInteger != null) ? QBigInteger.GetBytes() : null);
        QI = ((QIBigInteger != null) ? QIBigInteger.GetBytes() : null);
        E = ((EBigInteger != null) ? EBigInteger.GetBytes() : null);
        M = ((MBigInteger != null) ? MBigInteger.GetBytes() : null);
    }

    /// <summary>
    /// The target gets the same array instances. Its caches are rebuilt explicitly because the
    /// setters do not touch them.
    /// </summary>
    protected override void CopyPublicKeyTo(AsymmAlg asymmAlg)
    {
        ValidationUtils.ObjectType<RsaAlg>(asymmAlg, "asymmAlg");
        RsaAlg obj = (RsaAlg)asymmAlg;
        obj.E = E;
        obj.M = M;
        obj.BuffersToBigIntegers();
    }

    /// <summary>
    /// Only the type name and the public parameters are written, in this order.
    /// </summary>
    public override void WriteUpnBodySource(BinaryNodeStream bns)
    {
        ValidationUtils.ObjectHasContent(bns, "bns");
        bns.WriteValue(GetType().FullName);
        bns.WriteValue(E);
        bns.WriteValue(M);
    }

    public void GenerateKeyPair(int publicExponent, LongOperationProgress lop)
    {
        Clear();
        try
        {
            lop?.Progress(0.0, "Starting key pair generation...", true);
            // Each prime gets half the key size; for example, a 2048-bit key uses two 1024-bit
            // primes.
            int bits = checked(this.AlgSizeBits / 2);
            int num = bits;
            // For example, an argument of 0 or 2 becomes 65537, while 3 is kept.
            EBigInteger = (BigInteger)(uint)(publicExponent >= 3 ? publicExponent : ExponentDef);
            // For a prime e such as 65537, p mod e == 1 is exactly the case where e divides p-1.
            // Rejecting such primes keeps e invertible modulo (p-1)(q-1).
            do
            {
                PBigInteger = BigInteger.GeneratePrime(bits, lop);
            }
            while (PBigInteger % EBigInteger == 1u);
            // q gets the same test and must also differ from p, or the modulus would be a square.
            do
            {
                QBigInteger = BigInteger.GeneratePrime(num, lop);
            }
            while (QBigInteger % EBigInteger == 1u || PBigInteger == QBigInteger);
            MBigInteger = PBigInteger * QBigInteger;
            // GeneratePrime sets the two top bits of each prime, so the product has exactly
            // AlgSizeBits; any other size is rejected rather than retried.
            if (MBigInteger.GetBitCount() != this.AlgSizeBits)
            {
                throw new ValidationException($"The size of the public modulus of the key pair has {MBigInteger.GetBitCount()} bits instead of {this.AlgSizeBits} bits.");
            }
            lop?.Progress(0.0, "Generating other parameters...", true);
            // p-1 and q-1 feed both the totient used for d and the reductions of d into the CRT
            // exponents.
            BigInteger bigInteger = PBigInteger - (BigInteger)1u;
            BigInteger bigInteger2 = QBigInteger - (BigInteger)1u;
            BigInteger modulus = bigInteger * bigInteger2;
            // d is e⁻¹ mod (p-1)(q-1), and DP and DQ are d reduced mod p-1 and mod q-1. QI is q⁻¹
            // mod p, used by the CRT recombination.
            DBigInteger = EBigInteger.ModInverse(modulus);
            DPBigInteger = DBigInteger % bigInteger;
            DQBigInteger = DBigInteger % bigInteger2;
            QIBigInteger = QBigInteger.ModInverse(PBigInteger);
        }
        catch (Exception ex)
        {
            // Drops any partially built key before rethrowing, so a failure leaves the object
            // empty.
            Clear();
            throw ex.PreserveStackTrace();
        }
        lop?.Progress(1.0, "Verifying the generated key pair...", true);
        // The arrays are filled only after all arithmetic has succeeded. A failed VerifyKeyPair
        // then wipes them again.
        BigIntegersToBuffers();
        if (!VerifyKeyPair())
        {
            Clear();
            throw new ValidationException("The generated key pair is invalid.");
        }
    }

    public override void GenerateKeyPair(LongOperationProgress lop)
    {
        GenerateKeyPair(65537, lop);
    }

    public override byte[] ProcessWithPrivateKey(byte[] buffer, bool hide)
    {
        ValidationUtils.ArrayHasContent(buffer, "buffer");
        if (!HasPrivateKey)
        {
            throw new ValidationException("You can process data only with a private key.");
        }

        // Hiding accepts at most MaxProcessableSizeBytes, while revealing accepts up to the full
        // modulus length.
        if (hide)
        {
            ValidationUtils.Array(buffer, 1, base.MaxProcessableSizeBytes, "buffer");
        }
        else
        {
            ValidationUtils.Array(buffer, 1, base.AlgSizeBytes, "buffer");
        }

        BigInteger bigInteger = new BigInteger(buffer);
        // Data to hide must be below the modulus and equal to neither prime.
        if (hide && (bigInteger >= MBigInteger || bigInteger == PBigInteger || bigInteger == QBigInteger))
        {
            throw new ValidationException("The data to hide with the private key is invalid.");
        }

        BigInteger bigInteger2;
        BigInteger bigInteger3;
        // Draws random blinding factors r until RsaBlindingConfiguration.IsAllowed accepts r for
        // this data and modulus.
        do
        {
            bigInteger2 = BigInteger.GenerateRandom(checked(base.MaxProcessableSizeBytes * 8));
        }
        while (!RsaBlindingConfiguration.IsAllowed(bigInteger, MBigInteger, bigInteger2));

        // Blinding: x' = r^e·x mod M. Since (r^e·x)^d = r·x^d, multiplying by r⁻¹ afterwards
        // yields x^d.
        bigInteger = bigInteger2.ModPow(EBigInteger, MBigInteger) * bigInteger % MBigInteger;
        // CRT example with p=5, q=11, d=27, DP=3, DQ=7, QI=1 and input 2. The two halves are 2³
        // mod 5 = 3 and 2⁷ mod 11 = 7. Since 7 > 3, h = 5 - (4·1 mod 5) = 1, giving 7 + 11·1 = 18,
        // which equals 2²⁷ mod 55.
        if (IsCrtPossible)
        {
            BigInteger bigInteger4 = bigInteger.ModPow(DPBigInteger, PBigInteger);
            BigInteger bigInteger5 = bigInteger.ModPow(DQBigInteger, QBigInteger);
            if (bigInteger5 > bigInteger4)
            {
                // Computes (m1 - m2)·QI mod P without ever forming a negative difference.
                BigInteger num = PBigInteger - (bigInteger5 - bigInteger4) * QIBigInteger % PBigInteger;
                bigInteger3 = bigInteger5 + QBigInteger * num;
            }
            else
            {
                BigInteger bigInteger6 = (bigInteger4 - bigInteger5) * QIBigInteger % PBigInteger;
                bigInteger3 = bigInteger5 + QBigInteger * bigInteger6;
            }
        }
        else
        {
            bigInteger3 = bigInteger.ModPow(DBigInteger, MBigInteger);
        }

        // Removes the blinding factor, leaving the plain private-key result.
        bigInteger3 = bigInteger3 * bigInteger2.ModInverse(MBigInteger) % MBigInteger;
        return bigInteger3.GetBytes();
    }

    public override byte[] ProcessWithPublicKey(byte[] buffer, bool hide)
    {
        ValidationUtils.ArrayHasContent(buffer, "buffer");
        // Hiding raises the data to e and limits its size to MaxProcessableSizeBytes. Revealing a
        // value such as a signature allows up to the full modulus length.
        if (hide )
        {
            if (buffer.Length > base.MaxProcessableSizeBytes)
            {
                throw new ValidationException($"The size of the data ({buffer.Length} bytes) to be hidden with the public key is bigger than the maximum possible ({base.MaxProcessableSizeBytes} bytes).");
            }
        }
        else if (buffer.Length > base.AlgSizeBytes)
        {
            throw new ValidationException($"The size of the data to be revealed with the public key is {buffer.Length} instead of maximum {base.AlgSizeBytes} bytes.");
        }

        BigInteger bigInteger = new BigInteger(buffer);
        if (hide && (bigInteger >= MBigInteger || bigInteger == PBigInteger || bigInteger == QBigInteger))
        {
            throw new ValidationException("The data to hide with the public key is invalid.");
        }

        return bigInteger.ModPow(EBigInteger, MBigInteger).GetBytes();
    }

    public override byte[] DecryptData(byte[] buffer, IAsymmEncryptionPaddingAlg asymmEncryptionPaddingAlg)
    {
        ValidationUtils.ObjectHasContent(asymmEncryptionPaddingAlg, "asymmEncryptionPaddingAlg");
        // Decryption and signing require D up front, before the padding object is called.
        // Encryption and verification need only the public key.
        if (!HasPrivateKey)
        {
            throw new ValidationException("You can decrypt data only with a private key.");
        }

        return asymmEncryptionPaddingAlg.DecryptData(buffer, this);
    }

    public override byte[] EncryptData(byte[] buffer, IAsymmEncryptionPaddingAlg asymmEncryptionPaddingAlg)
    {
        ValidationUtils.ObjectHasContent(asymmEncryptionPaddingAlg, "asymmEncryptionPaddingAlg");
        return asymmEncryptionPaddingAlg.EncryptData(buffer, this);
    }

    public override byte[] SignData(byte[] buffer, IAsymmSigningPaddingAlg asymmSigningPaddingAlg)
    {
        ValidationUtils.ObjectHasContent(asymmSigningPaddingAlg, "asymmSigningPaddingAlg");
        if (!HasPrivateKey)
        {
            throw new ValidationException("You can sign data only with a private key.");
        }

        return asymmSigningPaddingAlg.SignData(buffer, this);
    }

    public override void VerifyDataSignature(byte[] buffer, byte[] signature, IAsymmSigningPaddingAlg asymmSigningPaddingAlg)
    {
        // A signature longer than the modulus is rejected before the padding object sees it.
        ValidationUtils.Array(signature, 1, base.AlgSizeBytes, "signature");
        ValidationUtils.ObjectHasContent(asymmSigningPaddingAlg, "asymmSigningPaddingAlg");
        asymmSigningPaddingAlg.VerifyDataSignature(buffer, signature, this);
    }

    /// <summary>
    /// Draws a blinding factor r of MaxProcessableSizeBytes·8 bits that IsAllowed accepts for the
    /// given data. The result is wrapped for later use with Blind and Unblind.
    /// </summary>
    public override BlindingConfiguration GenerateBlindingConfiguration(byte[] buffer)
    {
        BigInteger bigInteger = new BigInteger(buffer);
        int num = checked(base.MaxProcessableSizeBytes * 8);
        BigInteger bigInteger2;
        do
        {
            bigInteger2 = BigInteger.GenerateRandom(num);
            // Forcing the top bit gives r exactly num bits; for example, with num = 2040, bit 2039
            // is set.
            bigInteger2.SetBit(checked(num - 1), true);
        }
        while (!RsaBlindingConfiguration.IsAllowed(bigInteger, MBigInteger, bigInteger2));

        return new RsaBlindingConfiguration(bigInteger2);
    }

    public override byte[] Blind(byte[] buffer, BlindingConfiguration blindingConfiguration)
    {
        ValidationUtils.ArrayHasContent(buffer, "buffer");
        ValidationUtils.ObjectType<RsaBlindingConfiguration>(blindingConfiguration, "blindingConfiguration");
        BigInteger bigInteger = new BigInteger(buffer);
        BigInteger bigInteger2 = new BigInteger(((RsaBlindingConfiguration)blindingConfiguration).R);
        if (!RsaBlindingConfiguration.IsAllowed(bigInteger, MBigInteger, bigInteger2))
        {
            throw new ValidationException("The data may not be blinded.", null, "bi");
        }

        // Returns r^e·m mod M. After a private-key operation, Unblind divides out r.
        return (bigInteger2.ModPow(EBigInteger, MBigInteger) * bigInteger % MBigInteger).GetBytes();
    }

    public override byte[] Unblind(byte[] buffer, BlindingConfiguration blindingConfiguration)
    {
        ValidationUtils.ArrayHasContent(buffer, "buffer");
        ValidationUtils.ObjectHasContent(blindingConfiguration, "blindingConfiguration");
        BigInteger bigInteger = new BigInteger(buffer);
        BigInteger bigInteger2 = new BigInteger(((RsaBlindingConfiguration)blindingConfiguration).R);
        // Multiplies by r⁻¹ mod M, undoing the r that a private-key operation on the blinded value
        // leaves behind.
        return (bigInteger * bigInteger2.ModInverse(MBigInteger) % MBigInteger).GetBytes();
    }
}
