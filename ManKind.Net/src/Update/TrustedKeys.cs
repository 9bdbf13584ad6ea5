namespace ManKind.Net.Update;

/// <summary>Which keys a game believes a release is signed with.</summary>
/// <remarks>
/// <para>
/// The whole trust decision is this list. A manifest lives on the same disk and the same server as
/// the files it names, so it cannot be what decides; what decides is that the private half of one
/// of these keys is kept by the owner, and that a signature which does not match one of them is not
/// believed.
/// </para>
/// <para>
/// Shipping an entry is a code change, and that is the point. A signing key that could be swapped
/// by replacing a data file would protect nothing that a hash did not already protect.
/// </para>
/// </remarks>
internal static class TrustedKeys
{
    /// <summary>The id of the owner's own key.</summary>
    internal const string OwnerKeyId = "b9df519d09762240";

    /// <summary>
    /// The order matters, because Verify reports the first key that matches. Every entry must be a
    /// public P-256 PEM, or Trusted fails to build.
    /// </summary>
    internal static readonly string[] Pems =
    [
        /* MANKIND_OWNER_KEY:BEGIN */
        """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEza+JfNmnU1mYLxGCuO2+otB/Zs/d
        bpzXRgeNLPaJKu/klf/5D5JDS2RtlXNU5fXQ06SUSeMjjWPM84WuPNa4TA==
        -----END PUBLIC KEY-----
        """
        /* MANKIND_OWNER_KEY:END */,
    ];
}
