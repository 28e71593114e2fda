/*
 * Wraps Windows DPAPI so bytes can be encrypted and decrypted for the current user. Protect and
 * Unprotect both go through Run, which pins the input and the fixed entropy, calls the native
 * function, and copies the result into a managed array. Run then frees the native buffer.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Solvomex.Core.Remote;

// Windows DPAPI: what is protected here can only be read back by the same Windows user.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class Dpapi
{
    /// <summary>
    /// Passed as the flags argument so DPAPI never shows a prompt; a call that would need one fails
    /// instead.
    /// </summary>
    const int UiForbidden = 1;

    /// <summary>
    /// The same entropy is passed in both directions; data protected with different entropy will
    /// not unprotect.
    /// </summary>
    static readonly byte[] Entropy = Encoding.ASCII.GetBytes("LANTEBEX SOLVOMEX remote printing");

    [DllImport("crypt32.dll", EntryPoint = "CryptProtectData", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CryptProtectData(ref Blob dataIn, string desc, ref Blob entropy, nint reserved, nint prompt, int flags, out Blob dataOut);

    [DllImport("crypt32.dll", EntryPoint = "CryptUnprotectData", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CryptUnprotectData(ref Blob dataIn, nint desc, ref Blob entropy, nint reserved, nint prompt, int flags, out Blob dataOut);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    static extern nint LocalFree(nint mem);

    public static byte[] Protect(byte[] data) => Run(data, protect: true);

    public static byte[] Unprotect(byte[] data) => Run(data, protect: false);

    static byte[] Run(byte[] data, bool protect)
    {
        // Pinned so the addresses handed to native code stay fixed; the outer finally releases
        // both handles.
        var dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
        var entropyHandle = GCHandle.Alloc(Entropy, GCHandleType.Pinned);
        try
        {
            var input = new Blob { Size = data.Length, Data = dataHandle.AddrOfPinnedObject() };
            var entropy = new Blob { Size = Entropy.Length, Data = entropyHandle.AddrOfPinnedObject() };
            Blob output;
            bool ok = protect
                ? CryptProtectData(ref input, "SOLVOMEX", ref entropy, IntPtr.Zero, IntPtr.Zero, UiForbidden, out output)
                : CryptUnprotectData(ref input, IntPtr.Zero, ref entropy, IntPtr.Zero, IntPtr.Zero, UiForbidden, out output);
            // GetLastWin32Error is meaningful here because the imports declare SetLastError =
            // true.
            if (!ok)
                throw new CryptographicException($"DPAPI failed ({Marshal.GetLastWin32Error()})");
            try
            {
                var result = new byte[output.Size];
                Marshal.Copy(output.Data, result, 0, output.Size);
                return result;
            }
            finally
            {
                // DPAPI allocates the output buffer, so it is released with LocalFree, even when
                // the copy throws.
                LocalFree(output.Data);
            }
        }
        finally
        {
            dataHandle.Free();
            entropyHandle.Free();
        }
    }

    /// <summary>
    /// Field order must stay size then pointer to match the native blob layout.
    /// </summary>
    struct Blob
    {
        public int Size;
        public nint Data;
    }
}
