/*
 * Encodes and decodes the fixed byte layouts of the remote channel. These are the prologue both
 * handshake roles bind to, the hello a client sends in the first handshake message, the printer's
 * welcome, and invite links, along with the relay's close codes and short SHA-256 tickets. Every
 * method is a pure function of its arguments. The lengths it enforces are 16 bytes for codes and
 * ids, at most 32 bytes for names, and 32 bytes for an invite's key. RemoteStream.OpenAsync builds
 * on Prologue, Hello and ParseWelcome.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Solvomex.Core.Remote;

/// <summary>Keeps the printer reachable from outside its own network — the remote-access service's side.
/// The relay (<c>quarinex-remote</c>) knows nothing of the printer's key or of any session key; between
/// the two ends it carries opaque messages.
///
/// <para>Everything here is bytes in, bytes out, with no socket and no clock, because the two things most
/// worth testing — that the hello and welcome read back as written, and that a closed printer says exactly
/// nothing — are the ones a network misses until someone else is affected.</para>
/// </summary>
public static class RemoteWire
{
    /// <summary>The length of an invite's code, and of a printer's id.</summary>
    public const int CodeLength = 16;
    /// <summary>The longest a person's name or a printer's name is carried — enough for a name, not a paragraph.</summary>
    public const int NameBytes = 32;
    /// <summary>The prologue's first half: which ceremony this byte stream is for, and that it belongs to this
    /// printer's channel key and no other. The second half is the printer's id — their serial, lower-cased,
    /// which is what the relay routes them by, so it is already public and is not concealed here.</summary>
    public const string ProloguePrefix = "LANTEBEX-SOLVOMEX-REMOTE/1|";

    /// <summary>No printer is at that name.</summary>
    public const int CloseOffline = 4404;
    /// <summary>The relay is refusing more of this signal than one machine is meant to open, or a printer
    /// more seats than it opted into.</summary>
    public const int CloseLimit = 4429;
    /// <summary>The printer declined the person or never answered before the relay's patience ran out.</summary>
    public const int CloseGone = 4410;
    /// <summary>The relay could not parse the hello as sent: not what this version speaks.</summary>
    public const int CloseBad = 4400;
    /// <summary>A message larger than anything this client would send.</summary>
    public const int CloseTooBig = 4413;
    /// <summary>The person was refused.</summary>
    public const int CloseDenied = 4403;

    /// <summary>The one rule that matters: the two Noise roles are built over this, and a byte stream that
    /// carries the wrong one builds two different keys and never hears from each other again.</summary>
    public static byte[] Prologue(string printerId) => Encoding.ASCII.GetBytes(ProloguePrefix + printerId);

    /// <summary>The hello's plaintext: version, claimed kind, the name, and either nothing (a returning
    /// person, proven by their key) or the invite's code (a new one, proven by holding it).</summary>
    public static byte[] Hello(RemoteKind kind, string name, byte[]? code)
    {
        // Trimmed and cut to at most 32 UTF-8 bytes, so the length always fits in the single byte
        // written below; a null name is sent as empty.
        var n = CutUtf8((name ?? "").Trim(), NameBytes);
        using var ms = new MemoryStream();
        // Layout: version 1, kind, name length, name, a 0/1 flag, and then the 16-byte code only
        // when the flag is 1. Example: the name "Ann" with no code gives 1, kind, 3, the three
        // bytes, 0, which is seven bytes; with a code it is 23.
        ms.WriteByte(1);
        ms.WriteByte((byte)kind);
        ms.WriteByte((byte)n.Length);
        ms.Write(n);
        ms.WriteByte((byte)(code is null ? 0 : 1));
        if (code is not null)
        {
            // The throw discards the half-written stream, so no partial hello is returned.
            if (code.Length != CodeLength) throw new ArgumentException("an invite code is 16 bytes", nameof(code));
            ms.Write(code);
        }
        return ms.ToArray();
    }

    /// <summary>A name as the printer stores it: trimmed and cut. For showing a name the local UI typed
    /// before it is ever sent; a name arriving over the air is already a <see cref="Welcome.PrinterName"/>.</summary>
    public static string DeviceName(string name) => Encoding.UTF8.GetString(CutUtf8(name.Trim(), NameBytes));

    /// <summary>The name as it crosses the air and as the printer stores it — cut without splitting a character.</summary>
    internal static byte[] CutUtf8(string s, int max)
    {
        // A null string is treated as empty.
        var b = Encoding.UTF8.GetBytes(s ?? "");
        if (b.Length <= max) return b;
        // Looks at the first byte past the limit. If that byte starts a character, the cut is
        // exactly max; otherwise it walks back to the character's lead byte and drops the whole
        // character. Example: max 32 with a 3-byte character at bytes 31 to 33 sees a continuation
        // at 32, steps to the lead at 31, and keeps 31 bytes.
        var at = max;
        while (at > 0 && (b[at] & 0xC0) == 0x80) at--;      // back off a continuation byte
        return b.AsSpan(0, at).ToArray();
    }

    /// <summary>The printer's one-message reply.</summary>
    /// <param name="Verdict">What the printer will do with the person it just answered.</param>
    /// <param name="Until">Unix seconds — a remote-access session's end (0 for anything a seat lasts).</param>
    /// <param name="Now">Unix seconds at the printer.</param>
    public sealed record Welcome(RemoteVerdict Verdict, uint Until, uint Now, string PrinterName, string Serial)
    {
        /// <summary>Whether the printer let this channel anywhere — the one question most UI asks first.</summary>
        public bool Open => Verdict is RemoteVerdict.Ok or RemoteVerdict.Joined;
        /// <summary>The printer's answer as a moment, or its absence.</summary>
        public DateTimeOffset? UntilTime => Until == 0 ? null : DateTimeOffset.FromUnixTimeSeconds(Until);
    }

    /// <summary>
    /// Layout: verdict byte, two little-endian 32-bit times, name length and name, serial length
    /// and serial, with nothing after. Example: a 5-byte name and a 16-byte serial make exactly 11
    /// + 5 + 16 = 32 bytes.
    /// </summary>
    public static Welcome? ParseWelcome(ReadOnlySpan<byte> p)
    {
        // 11 bytes is the smallest possible welcome: both names empty.
        if (p.Length < 1 + 4 + 4 + 1 + 1) return null;
        var verdict = p[0];
        var until = BinaryPrimitives.ReadUInt32LittleEndian(p.Slice(1, 4));
        var now = BinaryPrimitives.ReadUInt32LittleEndian(p.Slice(5, 4));
        var nl = p[9];
        // Makes sure the serial-length byte itself lies inside the payload before it is read.
        if (10 + nl + 1 > p.Length) return null;
        var name = Encoding.UTF8.GetString(p.Slice(10, nl));
        var sl = p[10 + nl];
        // An exact match rather than a minimum, so trailing bytes reject the whole reply.
        if (11 + nl + sl != p.Length) return null;
        var serial = Encoding.ASCII.GetString(p.Slice(11 + nl, sl));
        return new Welcome((RemoteVerdict)verdict, until, now, name, serial);
    }

    // ---------- Invites ----------

    public sealed record Invite(string PrinterId, byte[] PrinterKey, byte[] Code)
    {
        /// <summary>The link fragment, everything the app needs and nothing it sends: a fragment never
        /// leaves the device that has it.
        ///
        /// <para>The ticket is the printer's serial, its well-known public key, and a code that authorises
        /// nothing until the printer itself has heard it.</para></summary>
        public string Fragment => $"{PrinterId}.{B64Url(PrinterKey)}.{B64Url(Code)}";

        /// <summary>The path under both schemes either kind of app links.</summary>
        public string WebLink => $"https://printer-link.example/r#{Fragment}";
        /// <summary>
        /// Both links carry the same fragment after '#', which is all ParseInvite reads, so either
        /// link parses to the same invite.
        /// </summary>
        public string AppLink => $"quarinex://invite#{Fragment}";
    }

    /// <summary>The printer's id (its serial, lower-cased): exactly the alphabet this software prints a
    /// serial in, everything else rejected. It is the one name a person can reach this printer by, so it is
    /// checked here before it is used.</summary>
    public static bool IsPrinterId(string s) =>
        s.Length == CodeLength && s.All(c => c is >= 'a' and <= 'z' or >= '2' and <= '7');

    /// <summary>The invite a link carries, or <c>null</c> if it is not one. Given a whole URL or a bare
    /// fragment; whitespace anywhere in it is ignored.</summary>
    public static Invite? ParseInvite(string text)
    {
        // Whitespace is stripped first, so a link broken or spaced when pasted still parses.
        // Everything up to and including the first '#' is dropped, so a whole URL and a bare
        // fragment read the same way.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
        var hash = t.IndexOf('#');
        if (hash >= 0) t = t[(hash + 1)..];
        // Exactly three dot-separated parts: id, key and code.
        var parts = t.Split('.');
        if (parts.Length != 3) return null;
        // Lower-cased before the check, so an id typed in capitals is accepted and kept in lower
        // case.
        var id = parts[0].ToLowerInvariant();
        if (!IsPrinterId(id)) return null;
        var key = FromB64Url(parts[1]);
        var code = FromB64Url(parts[2]);
        // The key must decode to 32 bytes and the code to 16, which is 43 and 22 base64url
        // characters respectively.
        if (key is null || key.Length != 32 || code is null || code.Length != CodeLength) return null;
        return new Invite(id, key, code);
    }

    /// <summary>Base64 as it rides in a URL: no padding, <c>-</c> and <c>_</c> for <c>+</c> and <c>/</c>.</summary>
    public static string B64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The bytes of <see cref="B64Url"/> text, or <c>null</c> if it is not that.</summary>
    public static byte[]? FromB64Url(string s)
    {
        // Only the base64url alphabet passes; '+', '/' and '=' are rejected, so standard base64 is
        // not accepted.
        if (s.Length == 0 || s.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_')) return null;
        var b64 = s.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length. 43 characters get one '=' and 22 get two. A length
        // leaving remainder 1 gets three, which FromBase64String refuses, so the result is null.
        b64 += new string('=', (4 - b64.Length % 4) % 4);
        try { return Convert.FromBase64String(b64); }
        catch (FormatException) { return null; }
    }

    /// <summary>The ticket for this printer's device key.</summary>
    public static byte[] TicketDevice(string printerId, byte[] devicePublicKey) =>
        TicketOf(Encoding.ASCII.GetBytes("LANTEBEX-OPEN/1|dev|"), Encoding.ASCII.GetBytes(printerId), devicePublicKey);

    /// <summary>The ticket for an invite's code — <c>inv|</c>, not <c>dev|</c>, so a code over this
    /// printer's id names nothing in the other's range, whatever key happens to be made from the
    /// code's own bytes.</summary>
    public static byte[] TicketInvite(string printerId, byte[] code) =>
        TicketOf(Encoding.ASCII.GetBytes("LANTEBEX-OPEN/1|inv|"), Encoding.ASCII.GetBytes(printerId), code);

    /// <summary>
    /// Hashes the domain label, the id and k, concatenated in that order, with SHA-256 and keeps
    /// the first CodeLength (16) bytes, so a ticket is the same size as a code or an id.
    /// </summary>
    static byte[] TicketOf(byte[] domain, byte[] id, byte[] k)
    {
        var w = new byte[domain.Length + id.Length + k.Length];
        domain.CopyTo(w, 0);
        id.CopyTo(w, domain.Length);
        k.CopyTo(w, domain.Length + id.Length);
        return SHA256.HashData(w)[..CodeLength];
    }
}
