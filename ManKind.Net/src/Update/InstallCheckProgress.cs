namespace ManKind.Net.Update;

/// <summary>How far an installation's eligibility check had read, for a progress display.</summary>
/// <param name="BytesDone">Bytes accounted for so far.</param>
/// <param name="BytesTotal">The release's size. Zero when there is no total to report against.</param>
/// <param name="FilesDone">Files accounted for so far.</param>
/// <param name="FilesTotal">Files the release carries.</param>
public readonly record struct InstallCheckProgress(long BytesDone, long BytesTotal, int FilesDone, int FilesTotal)
{
    /// <summary>How complete the check is, from the bytes it has accounted for.</summary>
    /// <remarks>
    /// The file ratio is the fallback when there is no byte total to count against.
    /// </remarks>
    public double Fraction => BytesTotal > 0
        ? Math.Min(1.0, (double)BytesDone / BytesTotal)
        : FilesTotal > 0 ? (double)FilesDone / FilesTotal : 1.0;

    /// <summary>The same fraction as a whole percentage, for a text readout.</summary>
    public int Percent => (int)Math.Floor(Fraction * 100.0);
}
