using System.Buffers.Binary;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC.Rfc7748;
using ChaCha20Poly1305 = Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305;

namespace Solvomex.Core.Remote;

/// <summary>
/// The Noise protocol framework, IK pattern, x25519, ChaCha20-Poly1305, SHA-256.
/// The responder's static key is known to the initiator in advance; both ends end up with
/// the handshake hash alongside the two transport ciphers.
/// </summary>
public static class Noise
{
    public const int KeyLength = 32;
    public const int TagLength = 16;
    public const int MaxMessage = 65535;
    /// <summary>The most caller payload a transport message carries.</summary>
    public const int MaxPlain = MaxMessage - TagLength;

    private static readonly byte[] ProtocolName = "Noise_IK_25519_ChaChaPoly_SHA256"u8.ToArray();

    // --- primitives -----------------------------------------------------------------------

    /// <summary>The public key of a private one, x25519 with the key clamped.</summary>
    public static byte[] PublicKey(ReadOnlySpan<byte> priv)
    {
        var pub = new byte[KeyLength];
        X25519.ScalarMultBase(priv.ToArray(), 0, pub, 0);
        return pub;
    }

    internal static byte[] Dh(byte[] priv, byte[] pub)
    {
        var shared = new byte[KeyLength];
        // All-zero output is a low-order point: an invalid peer.
        if (!X25519.CalculateAgreement(priv, 0, pub, 0, shared, 0))
            throw new CryptographicException("Noise: a low-order key");
        return shared;
    }

    /// <summary>HKDF with two outputs, into fresh buffers before _ck is overwritten.</summary>
    internal static (byte[] a, byte[] b) Hkdf2(byte[] ck, ReadOnlySpan<byte> ikm)
    {
        var temp = HMACSHA256.HashData(ck, ikm);
        var o1 = HMACSHA256.HashData(temp.AsSpan(), [1]);
        var o2 = HMACSHA256.HashData(temp.AsSpan(), [.. o1, 2]);
        CryptographicOperations.ZeroMemory(temp);
        return (o1, o2);
    }

    // --- the handshake --------------------------------------------------------------------

    /// <summary>
    /// One side of the IK exchange:
    /// <code>
    /// initiator:  Write1 → Read2 → [Transport]
    /// responder:  Read1 → Write2 → [Transport]
    /// </code>
    /// </summary>
    public sealed class Handshake
    {
        private byte[] _ck, _h;
        private Cipher? _cs;                 // none before the first key is mixed in

        private readonly bool _initiator;
        private readonly byte[] _s, _sPub;   // own static
        private byte[]? _e, _ePub;           // ephemeral
        private byte[]? _rs, _re;            // peer's

        public byte[]? RemoteStatic => _rs;
        public byte[] LocalStatic => _sPub;

        /// <param name="rs">The peer's static public key, 32 bytes. Required for the initiator.</param>
        public Handshake(bool initiator, ReadOnlySpan<byte> prologue, byte[] sPriv, byte[]? rs)
        {
            _initiator = initiator;
            _h = (byte[])ProtocolName.Clone();
            _ck = (byte[])_h.Clone();
            MixHash(prologue);
            _s = (byte[])sPriv.Clone();
            _sPub = PublicKey(_s);

            // IK pre-message: the responder's static is known to both ends.
            if (initiator)
            {
                _rs = rs ?? throw new ArgumentNullException(nameof(rs), "IK: the initiator knows the responder's key");
                MixHash(_rs);
            }
            else
            {
                MixHash(_sPub);
            }
        }

        private void MixHash(ReadOnlySpan<byte> d)
        {
            var b = new byte[_h.Length + d.Length];
            _h.CopyTo(b, 0);
            d.CopyTo(b.AsSpan(_h.Length));
            _h = SHA256.HashData(b);
        }

        private void MixKey(byte[] ikm)
        {
            var (ck, k) = Hkdf2(_ck, ikm);
            CryptographicOperations.ZeroMemory(ikm);
            _ck = ck;
            _cs = new Cipher(k);
        }

        private byte[] EncryptAndHash(ReadOnlySpan<byte> p)
        {
            byte[] c = _cs is null ? p.ToArray() : _cs.Seal(_h, p);
            MixHash(c);
            return c;
        }

        private byte[]? DecryptAndHash(ReadOnlySpan<byte> c)
        {
            byte[]? p = _cs is null ? c.ToArray() : _cs.Open(_h, c);
            if (p is null) return null;
            MixHash(c);
            return p;
        }

        /// <summary>e, es, s, ss.</summary>
        public byte[] Write1(byte[] ePriv, ReadOnlySpan<byte> payload)
        {
            if (!_initiator) throw new InvalidOperationException("Noise: the responder does not write message 1");
            _e = (byte[])ePriv.Clone();
            _ePub = PublicKey(_e);
            MixHash(_ePub);
            MixKey(Dh(_e, _rs!));
            byte[] encS = EncryptAndHash(_sPub);
            MixKey(Dh(_s, _rs!));
            byte[] encP = EncryptAndHash(payload);
            return [.. _ePub, .. encS, .. encP];
        }

        /// <summary>
        /// null for a frame that is too short or that does not authenticate.
        /// </summary>
        public byte[]? Read1(ReadOnlySpan<byte> m)
        {
            if (_initiator) throw new InvalidOperationException("Noise: the initiator does not read message 1");
            if (m.Length < KeyLength + 48 + TagLength) return null;
            _re = m[..KeyLength].ToArray();
            MixHash(_re);
            MixKey(Dh(_s, _re));                                   // es
            byte[]? rs = DecryptAndHash(m.Slice(KeyLength, 48));   // s, then ss
            if (rs is null) return null;
            _rs = rs;
            MixKey(Dh(_s, _rs));
            return DecryptAndHash(m[80..]);
        }

        /// <summary>e, ee, se.</summary>
        public (byte[] message, Transport transport) Write2(byte[] ePriv, ReadOnlySpan<byte> payload)
        {
            if (_initiator || _rs is null || _re is null)
                throw new InvalidOperationException("Noise: message 2 before message 1");
            _e = (byte[])ePriv.Clone();
            _ePub = PublicKey(_e);
            MixHash(_ePub);
            MixKey(Dh(_e, _re));
            MixKey(Dh(_e, _rs));
            byte[] encP = EncryptAndHash(payload);
            return ([.. _ePub, .. encP], Split());
        }

        public (byte[] Payload, Transport Transport)? Read2(ReadOnlySpan<byte> m)
        {
            if (!_initiator || _e is null) throw new InvalidOperationException("Noise: message 2 before message 1");
            if (m.Length < KeyLength + TagLength) return null;
            _re = m[..KeyLength].ToArray();
            MixHash(_re);
            MixKey(Dh(_e, _re));
            MixKey(Dh(_s, _re));
            byte[]? p = DecryptAndHash(m[KeyLength..]);
            return p is null ? null : (p, Split());
        }

        private Transport Split()
        {
            var (c1, c2) = Hkdf2(_ck, ReadOnlySpan<byte>.Empty);
            var t = _initiator
                ? new Transport(new Cipher(c1), new Cipher(c2), _h)
                : new Transport(new Cipher(c2), new Cipher(c1), _h);
            CryptographicOperations.ZeroMemory(_ck);
            if (_e is not null) CryptographicOperations.ZeroMemory(_e);
            CryptographicOperations.ZeroMemory(_s);
            return t;
        }
    }

    /// <summary>
    /// The two ciphers of a finished handshake and its hash: the initiator sends with the
    /// first half of the split and the responder with the second.
    /// </summary>
    public sealed record Transport(Cipher Tx, Cipher Rx, byte[] Hash);

    // --- the transport cipher -------------------------------------------------------------

    /// <summary>
    /// One CipherState. The nonce is four zero bytes then the counter, little-endian:
    /// twelve in all.
    /// </summary>
    public sealed class Cipher(byte[] k)
    {
        private ulong _n;

        private byte[] Nonce()
        {
            var n = new byte[12];
            BinaryPrimitives.WriteUInt64LittleEndian(n.AsSpan(4), _n);
            return n;
        }

        public byte[] Seal(ReadOnlySpan<byte> ad, ReadOnlySpan<byte> plain)
        {
            if (_n == ulong.MaxValue) throw new CryptographicException("Noise: nonce exhausted");
            var aead = new ChaCha20Poly1305();
            aead.Init(true, new AeadParameters(new KeyParameter(k), TagLength * 8, Nonce(), ad.ToArray()));
            var outBuf = new byte[plain.Length + TagLength];
            int n = aead.ProcessBytes(plain.ToArray(), 0, plain.Length, outBuf, 0);
            aead.DoFinal(outBuf, n);
            _n++;
            return outBuf;
        }

        public byte[]? Open(ReadOnlySpan<byte> ad, ReadOnlySpan<byte> cipher)
        {
            if (cipher.Length < TagLength) return null;
            var aead = new ChaCha20Poly1305();
            aead.Init(false, new AeadParameters(new KeyParameter(k), TagLength * 8, Nonce(), ad.ToArray()));
            var outBuf = new byte[cipher.Length - TagLength];
            try
            {
                int n = aead.ProcessBytes(cipher.ToArray(), 0, cipher.Length, outBuf, 0);
                aead.DoFinal(outBuf, n);
            }
            catch (InvalidCipherTextException)
            {
                return null;             // a forgery, not a key problem
            }
            _n++;
            return outBuf;
        }

        public byte[] Seal(ReadOnlySpan<byte> plain) => Seal(ReadOnlySpan<byte>.Empty, plain);
        public byte[]? Open(ReadOnlySpan<byte> cipher) => Open(ReadOnlySpan<byte>.Empty, cipher);
    }
}
