using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace EltaTia.Server;

/// <summary>
/// Cryptographically strong identities and tokens for the server's
/// multiplayer concerns.
/// </summary>
static class Secrets
{
    // Room codes: human-dictated (verbally), so an unambiguous alphabet -
    // no 0/O/1/I/L - and no characters that are awkward to type from a
    // screenshot. 31^6 ~= 8.9e8.
    public const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    public const int CodeLength = 6;

    static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

    static byte[] Bytes(int n)
    {
        var b = new byte[n];
        lock (Rng) Rng.GetBytes(b);
        return b;
    }

    public static string NewCode()
    {
        // Rejection sampling to avoid modulo bias (31 doesn't divide 256;
        // 256 % 31 = 8, so bytes ≥ 248 are rejected).
        var sb = new StringBuilder(CodeLength);
        foreach (var b in Bytes(CodeLength * 2)) // oversample for rejections
        {
            if (b >= 256 - (256 % CodeAlphabet.Length)) continue;
            sb.Append(CodeAlphabet[b % CodeAlphabet.Length]);
            if (sb.Length == CodeLength) break;
        }
        return sb.Length == CodeLength ? sb.ToString() : NewCode(); // never happens in practice
    }

    public static string NormalizeCode(string? code)
        => new((code ?? "").Trim().ToUpperInvariant()
               .Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());

    /// <summary>128-bit session token (base64url).</summary>
    public static string NewToken()
        => Convert.ToBase64String(Bytes(16)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// What's stored and compared: the SHA-256 of the token, as lowercase hex.
    /// </summary>
    public static string Hash(string token)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(token ?? ""))
            .Select(b => b.ToString("x2")));
    }

    public static ulong NewSeed() => BitConverter.ToUInt64(Bytes(8), 0);
}
