/*
 * Signs a three-file manifest with a fresh key and checks that the verifier trusting that key
 * returns the same build and file list. It also checks that changing one character of the encoded
 * manifest, or signing with an untrusted key, makes Verify throw.
 */
using System.Text;
using ManKind.Net.Update;
using Xunit;

namespace ManKind.Tests;

public class ReleaseTests
{
    [Fact]
    public void ReleaseVerifiesOnlyUnchangedAndSignedByATrustedKey()
    {
        using var key = ReleaseSigning.NewKey();
        using var other = ReleaseSigning.NewKey();
        var manifest = new ReleaseManifest(3, "1.2.0", "game.exe", "helper.exe",
        [
            new ReleaseFile("game.exe", ReleaseHash.Of("game"u8), 4),
            new ReleaseFile("helper.exe", ReleaseHash.Of("helper"u8), 6),
            new ReleaseFile("data/a.pck", ReleaseHash.Of("pck"u8), 3),
        ]);
        // Only key's public half is trusted.
        var verifier = new ReleaseVerifier([key.ExportSubjectPublicKeyInfoPem()]);
        byte[] release = ReleaseSigning.CreateRelease(manifest, key);

        var verified = verifier.Verify(release);
        Assert.Equal(3, verified.Build);
        Assert.Equal(manifest.Files, verified.Manifest.Files);

        byte[] changed = (byte[])release.Clone();
        // Aims 40 characters past the "manifest" key, inside its encoded value. Swapping one
        // character there changes the signed bytes.
        int at = Encoding.ASCII.GetString(release).IndexOf("\"manifest\"", StringComparison.Ordinal) + 40;
        changed[at] = (byte)(changed[at] == 'A' ? 'B' : 'A');
        Assert.Throws<ReleaseException>(() => verifier.Verify(changed));
        // A well-formed release signed by other, whose key the verifier does not hold.
        Assert.Throws<ReleaseException>(() => verifier.Verify(ReleaseSigning.CreateRelease(manifest, other)));
    }
}
