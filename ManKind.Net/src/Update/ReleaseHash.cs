/*
 * Computes SHA-256 of bytes or a file as lower-case hex, and checks that a hash string has exactly
 * that form.
 */
using System.Security.Cryptography;

namespace ManKind.Net.Update;

/// <summary>SHA-256 as the release files write it: 64 lower-case hex digits.</summary>
public static class ReleaseHash
{
    public static string Of(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    public static string OfFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// Upper-case hex is refused, so plain string equality with the output of Of or OfFile is
    /// exact.
    /// </summary>
    public static bool IsValid(string sha256)
        => sha256 is { Length: 64 } && sha256.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');
}
