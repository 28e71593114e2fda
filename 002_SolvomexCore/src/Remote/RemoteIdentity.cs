using System.Security.Cryptography;

namespace Solvomex.Core.Remote;

// The shared secret is never shown, typed or copied. It lives in
//   %LOCALAPPDATA%\LANTEBEX\SOLVOMEX\remote_key.bin   (DPAPI - only this Windows user can read it)
// First start generates it; after that it never changes, so a printer that enrolled
// this PC recognises it for ever.

public sealed class RemoteIdentity
{
    static readonly byte[] Label = "SOLVOMEX-DEVICE-X25519"u8.ToArray();

    public byte[] PrivateKey { get; }
    public byte[] PublicKey  { get; }

    // 8 bytes from the hash of the public part.
    public byte[] Fingerprint { get; }

    public RemoteIdentity(byte[] seed)
    {
        if (seed.Length != 32) throw new ArgumentException("a seed is 32 bytes", nameof(seed));
        PrivateKey  = HMACSHA256.HashData(seed, Label);
        PublicKey   = Noise.PublicKey(PrivateKey);
        Fingerprint = FingerprintOf(PublicKey);
    }

    public static byte[] FingerprintOf(byte[] key) => SHA256.HashData(key).AsSpan(0, 8).ToArray();

    // "user @ MACHINE"
    public static string DeviceName() =>
        RemoteWire.DeviceName(Environment.UserName + " @ " + Environment.MachineName);

    public static string DefaultFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "LANTEBEX", "SOLVOMEX", "remote_key.bin");

    static readonly object _lock = new();

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static RemoteIdentity Mine(string? file = null)
    {
        lock (_lock)
        {
            // The default file is read once and cached.
            if (_mine != null && file == null)
                return _mine;

            var path = file ?? DefaultFile;
            byte[]? seed = null;
            try
            {
                if (File.Exists(path)) seed = Dpapi.Unprotect(File.ReadAllBytes(path));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
            {
                seed = null;   // unreadable (copied from another account) - make a new one
            }
            if (seed is null or not { Length: 32 })
            {
                seed = RandomNumberGenerator.GetBytes(32);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var t = path + ".tmp";
                File.WriteAllBytes(t, Dpapi.Protect(seed));
                File.Move(t, path, overwrite: true);
            }

            var me = new RemoteIdentity(seed);
            CryptographicOperations.ZeroMemory(seed);
            if (file is null) _mine = me;
            return me;
        }
    }
    static RemoteIdentity? _mine;
}
