namespace ManKind.Net.Update;

/// <summary>A release, manifest or plan that is not one this game takes, with why.</summary>
public sealed class ReleaseException : Exception
{
    public ReleaseException(string message) : base(message) { }
    public ReleaseException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>An update that could not be downloaded or put in place, in words fit to show.</summary>
public sealed class UpdateException : Exception
{
    public UpdateException(string message, bool notServed = false) : base(message) => NotServed = notServed;

    /// <summary>The server does not serve what its release names: its release should be asked for again.</summary>
    public bool NotServed { get; }
}
