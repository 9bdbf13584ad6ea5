namespace ManKind.Net.Update;

/// <summary>A release whose signature a trusted key made: only <see cref="ReleaseVerifier.Verify" /> makes one.</summary>
public sealed class VerifiedRelease
{
    internal VerifiedRelease(ReleaseManifest manifest, byte[] releaseJson, string signer)
    {
        Manifest = manifest;
        ReleaseJson = releaseJson;
        Signer = signer;
        ReleaseSha256 = ReleaseHash.Of(releaseJson);
    }

    public ReleaseManifest Manifest { get; }

    /// <summary>The exact <c>release.json</c> bytes that were checked; what the install folder gets.</summary>
    public byte[] ReleaseJson { get; }

    /// <summary>The id of the key that signed it.</summary>
    public string Signer { get; }

    public string ReleaseSha256 { get; }
    public int Build => Manifest.Build;
    public string Version => Manifest.Version;
}
