using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace ManKind.Net.Update;

/// <summary>
/// Opens a <c>release.json</c> and says whether this game should believe it.
/// </summary>
/// <remarks>
/// It trusts the keys built into the game and nothing in the file: a manifest that names its own
/// signer proves only that somebody holds <i>a</i> key. A payload hash that matches is not the
/// supplier's intent: anyone who can publish a file can publish a manifest that hashes it. What holds
/// is the signature, which only the private key makes, checked before the manifest is parsed.
/// </remarks>
public sealed class ReleaseVerifier
{
    /// <summary>The largest manifest read, signed or not.</summary>
    public const int MaxReleaseBytes = 16 * 1024 * 1024;

    /// <summary>The embedded resource holding the build's test public key, if this build carries one.</summary>
    internal const string BuildTestKeyResource = "ManKind.Net.Update.ReleaseTestPublicKey.pem";

    /// <summary>
    /// Lazy's default mode builds this once even under concurrent first use. It also caches a
    /// failure, so one bad PEM makes every later read of Trusted throw the same exception.
    /// </summary>
    private static readonly Lazy<ReleaseVerifier> TrustedLazy = new(() =>
    {
        var pems = new List<string>(TrustedKeys.Pems);
        var test = ReadBuildTestKey();
        // The test key goes after the built-in keys, so a manifest signed by both reports the
        // built-in key as its signer.
        if (test != null) pems.Add(test!);
        return new ReleaseVerifier(pems, test != null);
    });

    private readonly byte[][] _keys;

    /// <summary>
    /// Keys are kept as SubjectPublicKeyInfo bytes rather than live ECDsa objects, and each Verify
    /// imports its own copy. With no keys at all, every Verify throws NotTrusted.
    /// </summary>
    internal ReleaseVerifier(IEnumerable<string> publicKeyPems, bool buildTestKey = false)
    {
        var der = new List<byte[]>();
        foreach (var pem in publicKeyPems)
        {
            // Any entry that is not a public P-256 PEM throws here and fails the whole verifier,
            // not just that key.
            using var key = ImportPublicKey(pem);
            der.Add(key.ExportSubjectPublicKeyInfo());
        }
        _keys = der.ToArray();
        // KeyIds[i] names _keys[i]; Verify relies on the two lists keeping the same order.
        KeyIds = _keys.Select(KeyIdOfSpki).ToList().AsReadOnly();
        TrustsBuildTestKey = buildTestKey;
    }

    /// <summary>Every signer this build believes, by id.</summary>
    public IReadOnlyList<string> KeyIds { get; }

    /// <summary>Whether this build carries the build-time test key, i.e. it will accept a manifest signed with that key.</summary>
    public bool TrustsBuildTestKey { get; }

    /// <summary>The keys built into this game. The only pool a manifest is judged against.</summary>
    public static ReleaseVerifier Trusted => TrustedLazy.Value;

    /// <summary>Why a release is not taken, in words fit for the line a game prints.</summary>
    public const string NotTrusted =
        "the signature does not match a key this game trusts: signed with another key, or changed after it was signed";

    /// <summary>Reads, checks, and returns a release, or throws <see cref="ReleaseException" />.</summary>
    /// <remarks>
    /// The returned release keeps a copy of exactly the bytes that were checked.
    /// </remarks>
    /// <exception cref="ReleaseException">the bytes are not a release, or no trusted key signed them.</exception>
    public VerifiedRelease Verify(ReadOnlySpan<byte> releaseJson)
    {
        // Open checks only size, shape and signature length. The manifest stays unparsed bytes
        // until a key has accepted them.
        var (manifest, signature) = ReleaseSigning.Open(releaseJson);

        string? signer = null;
        // Stops at the first key that verifies, so the reported signer follows list order.
        for (var i = 0; i < _keys.Length && signer == null; i++)
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(_keys[i], out _);
            // The hash must stay SHA-256 to match what CreateRelease signs; changing either side
            // breaks every release.
            if (key.VerifyData(manifest, signature, HashAlgorithmName.SHA256))
                signer = KeyIds[i];
        }
        if (signer == null) throw new ReleaseException(NotTrusted);

        // ToArray copies the span, so the caller can reuse its buffer without changing what was
        // checked.
        return new VerifiedRelease(ReleaseManifest.Parse(manifest), releaseJson.ToArray(), signer);
    }

    /// <summary><see cref="Verify(ReadOnlySpan{byte})" /> without throwing, for a path that must not crash.</summary>
    public bool TryVerify(ReadOnlySpan<byte> releaseJson, [NotNullWhen(true)] out VerifiedRelease? release,
        [NotNullWhen(false)] out string? problem)
    {
        // Only ReleaseException becomes a false result; any other exception still escapes.
        try
        {
            release = Verify(releaseJson);
            problem = null;
            return true;
        }
        catch (ReleaseException exception)
        {
            release = null;
            problem = exception.Message;
            return false;
        }
    }

    /// <summary>The id of a key: the first sixteen characters of the hash of its SubjectPublicKeyInfo.</summary>
    /// <remarks>
    /// The hashed bytes are the SubjectPublicKeyInfo, which is where a key is defined. That does not
    /// depend on which encoding a key arrives in.
    /// </remarks>
    public static string KeyIdOf(ECDsa key) => KeyIdOfSpki(key.ExportSubjectPublicKeyInfo());

    /// <summary>The id of the key a PEM holds.</summary>
    public static string KeyIdOfPem(string publicKeyPem)
    {
        // Goes through SubjectPublicKeyInfo like the constructor, so an id printed here matches
        // one in KeyIds.
        using var key = ImportPublicKey(publicKeyPem);
        return KeyIdOf(key);
    }

    private static string KeyIdOfSpki(byte[] spki) => ReleaseHash.Of(spki)[..16];

    /// <summary>Imports a public key a game carries, and refuses anything that is not one on P-256.</summary>
    internal static ECDsa ImportPublicKey(string pem)
    {
        // .NET reads a private key as happily as a public one, and this is a table of the latter.
        if (pem.Contains("PRIVATE KEY", StringComparison.Ordinal))
            throw new ReleaseException("a trusted key must be a public key");

        // Until it is returned, this method owns the key and disposes it on every failure. After
        // that, the caller owns it.
        var key = ECDsa.Create();
        try
        {
            // ImportFromPem throws ArgumentException when no usable PEM block is found, which is
            // why that type is caught below.
            key.ImportFromPem(pem);
            RequireP256(key);
            return key;
        }
        catch (Exception exception) when (exception is ArgumentException or CryptographicException)
        {
            key.Dispose();
            throw new ReleaseException("not a P-256 public key in PEM", exception);
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    internal static void RequireP256(ECDsa key)
    {
        // By OID when there is one: a key minted on a non-English system can report its own name.
        var curve = key.ExportParameters(includePrivateParameters: false).Curve;
        // An explicitly described curve has no OID, so both values are null, the check fails and
        // the message says "unknown".
        var oid = curve.Oid?.Value;
        var name = curve.Oid?.FriendlyName;
        var isP256 = oid == "1.2.840.10045.3.1.7"
                     || name is "nistP256" or "ECDSA_P256" or "secp256r1" or "prime256v1";
        if (!isP256)
            throw new ReleaseException("the key is not on P-256 (its curve: " + (name ?? oid ?? "unknown") + ")");
    }

    /// <summary>The build's test key, if this build carries one, read from its embedded resource.</summary>
    /// <remarks>
    /// A present resource is the opt-in: the key is added to the trusted pool only when this
    /// assembly carries the resource. Its text is returned as it stands.
    /// </remarks>
    private static string? ReadBuildTestKey()
    {
        using var stream =
            typeof(ReleaseVerifier).Assembly.GetManifestResourceStream(BuildTestKeyResource);
        // No resource means no test key, and TrustsBuildTestKey stays false.
        if (stream == null) return null;

        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
