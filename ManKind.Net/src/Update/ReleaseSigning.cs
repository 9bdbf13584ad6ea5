using System.Security.Cryptography;
using System.Text.Json;

namespace ManKind.Net.Update;

/// <summary>Signs and opens a signed <c>release.json</c>.</summary>
/// <remarks>
/// A signed release is two files shipped as one: <c>{"manifest":"&lt;base64 of the manifest
/// bytes&gt;","signature":"&lt;base64 of the ECDSA signature&gt;"}</c>. The manifest rides as bytes
/// rather than as a re-serialisable object because the signature is over them, and re-serialising
/// could change them (field order, escaping) and break it. Nothing else in this format is signed,
/// and nothing else needs to be.
/// </remarks>
public static class ReleaseSigning
{
    /// <summary>A new P-256 key. The one curve a key built into a game can be, and the one <see cref="ReleaseVerifier" /> will import.</summary>
    public static ECDsa NewKey() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>Signs a manifest, producing a <c>release.json</c>.</summary>
    /// <remarks>
    /// Randomised ECDSA, so this is not byte-reproducible across runs: the determinism contract is on
    /// what is signed, i.e. the manifest, which serialises the same way every time.
    /// </remarks>
    public static byte[] CreateRelease(ReleaseManifest manifest, ECDsa privateKey)
        => CreateRelease(manifest.ToJsonBytes(), privateKey);

    /// <summary>Signs the exact bytes given, and only those. The manifest is not re-read first.</summary>
    public static byte[] CreateRelease(byte[] manifestBytes, ECDsa privateKey)
    {
        // Refusing other curves here keeps a signer from producing a release that no game's
        // verifier would import.
        ReleaseVerifier.RequireP256(privateKey);
        // .NET's default ECDSA output is r and s side by side, 64 bytes on P-256, which is the
        // length Open insists on.
        var signature = privateKey.SignData(manifestBytes, HashAlgorithmName.SHA256);
        return Envelope(manifestBytes, signature);
    }

    /// <summary>Joins manifest bytes and a signature into a <c>release.json</c>.</summary>
    /// <remarks>
    /// Not a forging tool: a release with no valid signature, or signed with a key no game trusts, is
    /// refused by <see cref="ReleaseVerifier" />.
    /// </remarks>
    internal static byte[] Envelope(byte[] manifestBytes, byte[] signature)
    {
        using var stream = new MemoryStream();
        // Disposing the writer flushes its buffer into the stream. The trailing newline must be
        // written after that, or it would land before the JSON.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("manifest", Convert.ToBase64String(manifestBytes));
            writer.WriteString("signature", Convert.ToBase64String(signature));
            writer.WriteEndObject();
        }
        stream.WriteByte((byte)'\n'); // a release that is also a text file ends with a newline

        return stream.ToArray();
    }

    /// <summary>Splits a release into its manifest bytes and signature. Checks neither.</summary>
    internal static (byte[] Manifest, byte[] Signature) Open(ReadOnlySpan<byte> releaseJson)
    {
        // Checked before any copy or parse, so an oversized input costs no memory beyond what the
        // caller holds.
        if (releaseJson.Length > ReleaseVerifier.MaxReleaseBytes)
            throw new ReleaseException($"release.json is larger than {ReleaseVerifier.MaxReleaseBytes} bytes");

        JsonDocument parsed;
        try
        {
            parsed = JsonDocument.Parse(releaseJson.ToArray());
        }
        catch (JsonException exception)
        {
            throw new ReleaseException("release.json is not JSON", exception);
        }

        // From here the document is disposed on every path, including the throws below.
        using var document = parsed;
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new ReleaseException("release.json is not a JSON object");

        // The manifest is read first, so a release missing both fields reports the manifest.
        var manifest = Base64(document.RootElement, "manifest");
        var signature = Base64(document.RootElement, "signature");
        // A DER-encoded signature runs to about 70 bytes and is refused here rather than failing
        // later as a mismatch.
        if (signature.Length != 64)
            throw new ReleaseException("the signature is " + signature.Length + " bytes; a P-256 signature is 64");

        return (manifest, signature);
    }

    /// <summary>Opens a release's manifest without checking its signature. Not for deciding anything.</summary>
    internal static ReleaseManifest ReadUnverified(ReadOnlySpan<byte> releaseJson)
        => ReleaseManifest.Parse(Open(releaseJson).Manifest);

    private static byte[] Base64(JsonElement root, string name)
    {
        var text = ReleaseManifest.Str(root, name);
        try
        {
            return Convert.FromBase64String(text);
        }
        catch (FormatException exception)
        {
            throw new ReleaseException("\"" + name + "\" is not base64", exception);
        }
    }
}
