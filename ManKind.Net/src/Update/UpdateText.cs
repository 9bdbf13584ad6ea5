namespace ManKind.Net.Update;

internal static class UpdateText
{
    /// <summary>A message trimmed down to a clause: no surrounding space, no closing full stop.</summary>
    internal static string Clause( string message )
    {
        // " Done. " becomes "Done"; "Done ." becomes "Done" too, via the last TrimEnd.
        return message.Trim().TrimEnd( '.' ).TrimEnd();
    }
}
