// Stand-in for the commercial CryptoPro .NET library (CryptoPro.Sharpei) and the CryptoPro CSP
// behind it, which no registry serves. It holds only the members that CryptoMAPI's Lib.cs calls.
// Hashing (GOST R 34.11-94 with the CryptoPro parameters, 34.11-2012-256 and -512) and GOST R 34.10
// signing hand on to BouncyCastle. The CSP's key containers are not rebuilt: this stand-in keeps
// its containers in memory, by name, for the life of the process.
using System.Collections.Generic;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.Rosstandart;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace CryptoPro.Sharpei
{
    /// <summary>A HashAlgorithm that hands its work on to a BouncyCastle digest.</summary>
    public abstract class BouncyHashAlgorithm : HashAlgorithm
    {
        readonly IDigest digest;

        internal BouncyHashAlgorithm(IDigest digest) {
            this.digest = digest;
            HashSizeValue = digest.GetDigestSize() * 8;
        }

        public override void Initialize() {
            digest.Reset();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize) {
            digest.BlockUpdate(array, ibStart, cbSize);
        }

        protected override byte[] HashFinal() {
            byte[] hash = new byte[digest.GetDigestSize()];
            digest.DoFinal(hash, 0);
            return hash;
        }
    }

    /// <summary>GOST R 34.11-94, CryptoPro parameter set.</summary>
    public class Gost3411CryptoServiceProvider : BouncyHashAlgorithm
    {
        public Gost3411CryptoServiceProvider() : base(new Gost3411Digest(Gost28147Engine.GetSBox("D-A"))) { }
    }

    public class Gost3411_2012_256CryptoServiceProvider : BouncyHashAlgorithm
    {
        public Gost3411_2012_256CryptoServiceProvider() : base(new Gost3411_2012_256Digest()) { }
    }

    public class Gost3411_2012_512CryptoServiceProvider : BouncyHashAlgorithm
    {
        public Gost3411_2012_512CryptoServiceProvider() : base(new Gost3411_2012_512Digest()) { }
    }

    /// <summary>
    /// A GOST R 34.10 key pair in a key container of the stand-in CSP, on the curve that the
    /// algorithm of the derived class uses. Signatures are s || r, each big-endian.
    /// </summary>
    public abstract class BouncyGost3410 : AsymmetricAlgorithm
    {
        static readonly Dictionary<string, AsymmetricCipherKeyPair> Containers =
            new Dictionary<string, AsymmetricCipherKeyPair>();

        readonly CspParameters parameters;
        readonly AsymmetricCipherKeyPair pair;
        readonly int size;

        internal BouncyGost3410(CspParameters parameters, DerObjectIdentifier curve) {
            this.parameters = parameters;
            string name = curve.Id + "/" + parameters.KeyContainerName;
            lock (Containers) {
                if (!Containers.TryGetValue(name, out pair)) {
                    if ((parameters.Flags & CspProviderFlags.UseExistingKey) != 0) {
                        throw new CryptographicException("Key container not found: " + parameters.KeyContainerName);
                    }
                    ECKeyPairGenerator generator = new ECKeyPairGenerator("ECGOST3410");
                    generator.Init(new ECKeyGenerationParameters(curve, new SecureRandom()));
                    pair = generator.GenerateKeyPair();
                    Containers.Add(name, pair);
                }
            }
            KeySizeValue = ((ECKeyParameters)pair.Public).Parameters.Curve.FieldSize;
            size = (KeySizeValue + 7) / 8;
        }

        public CspKeyContainerInfo CspKeyContainerInfo {
            get { return new CspKeyContainerInfo(parameters); }
        }

        public byte[] SignData(byte[] buffer, HashAlgorithm hasher) {
            ECGost3410Signer signer = new ECGost3410Signer();
            signer.Init(true, pair.Private);
            BigInteger[] rs = signer.GenerateSignature(hasher.ComputeHash(buffer));
            return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(size, rs[1]),
                                      BigIntegers.AsUnsignedByteArray(size, rs[0]));
        }

        public bool VerifyData(byte[] buffer, HashAlgorithm hasher, byte[] signature) {
            if (signature.Length != 2 * size) {
                return false;
            }
            ECGost3410Signer signer = new ECGost3410Signer();
            signer.Init(false, pair.Public);
            return signer.VerifySignature(hasher.ComputeHash(buffer),
                new BigInteger(1, signature, size, size), new BigInteger(1, signature, 0, size));
        }
    }

    /// <summary>GOST R 34.10-2001, CryptoPro-A curve.</summary>
    public class Gost3410CryptoServiceProvider : BouncyGost3410
    {
        public static bool UseMachineKeyStore { get; set; }

        public Gost3410CryptoServiceProvider(CspParameters parameters)
            : base(parameters, CryptoProObjectIdentifiers.GostR3410x2001CryptoProA) { }
    }

    /// <summary>GOST R 34.10-2012 with a 256-bit key, TC26 parameter set A.</summary>
    public class Gost3410_2012_256CryptoServiceProvider : BouncyGost3410
    {
        public static bool UseMachineKeyStore { get; set; }

        public Gost3410_2012_256CryptoServiceProvider(CspParameters parameters)
            : base(parameters, RosstandartObjectIdentifiers.id_tc26_gost_3410_12_256_paramSetA) { }
    }

    /// <summary>GOST R 34.10-2012 with a 512-bit key, TC26 parameter set A.</summary>
    public class Gost3410_2012_512CryptoServiceProvider : BouncyGost3410
    {
        public static bool UseMachineKeyStore { get; set; }

        public Gost3410_2012_512CryptoServiceProvider(CspParameters parameters)
            : base(parameters, RosstandartObjectIdentifiers.id_tc26_gost_3410_12_512_paramSetA) { }
    }
}
