using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ManKind.Net.Update;

/// <summary>
/// Starting the updater's processes with a command line that arrives intact, and
/// reading back the one this process was started with.
/// </summary>
public static class UpdateProcess
{
    // Separators and quotes only - everything else is passed through verbatim,
    // so a space inside an already-quoted argument survives untouched.
    private static readonly char[] Special = [ ' ', '\t', '\n', '\v', '"' ];

    // P/Invoke is kept to the calls that hand over the raw command line Windows
    // would otherwise re-split.
    [ StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode ) ]
    private struct StartupInfo
    {
        public int cb;
        public nint lpReserved;
        public nint lpDesktop;
        public nint lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput;
        public nint hStdOutput;
        public nint hStdError;
    }

    [ StructLayout( LayoutKind.Sequential ) ]
    private struct ProcessInformation
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [ DllImport( "kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true ) ]
    private static extern bool CreateProcessW( string? applicationName,
                                               System.Text.StringBuilder commandLine,
                                               nint processAttributes,
                                               nint threadAttributes,
                                               bool inheritHandles,
                                               uint creationFlags,
                                               nint environment,
                                               string? currentDirectory,
                                               ref StartupInfo startupInfo,
                                               out ProcessInformation processInformation );

    [ DllImport( "kernel32.dll", SetLastError = true ) ]
    private static extern bool CloseHandle( nint handle );

    [ DllImport( "kernel32.dll", CharSet = CharSet.Unicode ) ]
    private static extern nint GetCommandLineW();

    [ DllImport( "shell32.dll", CharSet = CharSet.Unicode, SetLastError = true ) ]
    private static extern nint CommandLineToArgvW( nint commandLine, out int count );

    [ DllImport( "kernel32.dll" ) ]
    private static extern nint LocalFree( nint memory );

    /// <summary>
    /// Starts the process and forgets it. On Windows `CreateProcessW` receives the
    /// final command line as one string and passes it on untouched. Elsewhere
    /// `Process.Start` quotes the argument list itself.
    /// </summary>
    /// <remarks>Returns the child's process id.</remarks>
    public static int Start( string executable, IReadOnlyList<string> arguments, string workingDirectory )
    {
        // Off Windows, ArgumentList hands each argument over separately, so nothing is quoted
        // here.
        if( !OperatingSystem.IsWindows() )
        {
            ProcessStartInfo info = new( executable ) { UseShellExecute = false, WorkingDirectory = workingDirectory };

            foreach( string argument in arguments ) info.ArgumentList.Add( argument );

            using Process process = Process.Start( info ) ?? throw new InvalidOperationException( $"{executable} could not be started" );
            return process.Id;
        }

        // cb must hold the structure's size; every other field stays zero.
        StartupInfo startup = new() { cb = Marshal.SizeOf<StartupInfo>() };

        System.Text.StringBuilder commandLine = new( CommandLine( executable, arguments ) );
        // CreateProcessW may write into the command line buffer, so it gets a StringBuilder rather
        // than a string. No handles are inherited by the child.
        if( !CreateProcessW( executable, commandLine, 0, 0, inheritHandles: false, creationFlags: 0, 0, workingDirectory, ref startup, out ProcessInformation information ) )
        {
            // Read at once, before any other call can overwrite the last error.
            int error = Marshal.GetLastWin32Error();
            throw new System.ComponentModel.Win32Exception( error, $"{Path.GetFileName( executable )} could not be started: {new System.ComponentModel.Win32Exception( error ).Message}" );
        }

        // The child is not waited on; closing both handles only releases them here and leaves it
        // running.
        CloseHandle( information.hThread );
        CloseHandle( information.hProcess );
        return information.dwProcessId;
    }

    /// <summary>
    /// The arguments this process was started with, split by Windows' own
    /// `CommandLineToArgvW`. Elsewhere, or if that fails, `Environment`'s.
    /// </summary>
    public static IReadOnlyList<string> OwnCommandLine()
    {
        if( !OperatingSystem.IsWindows() ) return Environment.GetCommandLineArgs();

        // Element 0 is the program itself, as in Environment.GetCommandLineArgs, so both paths
        // give the same shape.
        nint argv = CommandLineToArgvW( GetCommandLineW(), out int count );
        if( argv == 0 ) return Environment.GetCommandLineArgs();

        try
        {
            string[] arguments = new string[ count ];
            // argv is an array of count string pointers, read one pointer width apart.
            for( int i = 0; i < count; i++ )
                arguments[ i ] = Marshal.PtrToStringUni( Marshal.ReadIntPtr( argv, i * IntPtr.Size ) ) ?? "";

            return arguments;
        }
        finally
        {
            // The array is freed with LocalFree only after every string has been copied out.
            LocalFree( argv );
        }
    }

    /// <summary>
    /// The one command line the Windows API accepts unambiguously: a quoted
    /// executable, then each argument in the (MSVC-parsing) form the runtime
    /// quotes it into.
    /// </summary>
    public static string CommandLine( string executable, IEnumerable<string> arguments )
    {
        System.Text.StringBuilder line = new System.Text.StringBuilder().Append( '"' ).Append( executable ).Append( '"' );

        foreach( string argument in arguments )
            line.Append( ' ' ).Append( Quote( argument ) );

        return line.ToString();
    }

    // The runtime's quoting (and the MSVC parsing the two share): doubled
    // backslashes that precede a quote, escaped quotes, and a run of
    // backslashes not followed by one, copied verbatim.
    public static string Quote( string argument )
    {
        // An empty argument is written as `""`, or it would vanish from the line. Without
        // separators or quotes, backslashes are literal, so `C:\dir\` passes unquoted.
        if( argument.Length > 0 && argument.IndexOfAny( Special ) < 0 ) return argument;

        StringBuilder line = new( argument.Length + 2 );
        line.Append( '"' );

        int index = 0;
        while( index < argument.Length )
        {
            char next = argument[ index++ ];

            if( next == '\\' )
            {
                int backslashes = 1;
                while( index < argument.Length && argument[ index ] == '\\' )
                {
                    index++;
                    backslashes++;
                }

                // A trailing run is doubled because the closing quote comes next: `C:\my dir\`
                // becomes `"C:\my dir\\"`, and the child still reads one backslash.
                if( index == argument.Length )
                    line.Append( '\\', backslashes * 2 );
                else if( argument[ index ] == '"' )
                {
                    // Backslashes before a quote are doubled and one more escapes the quote
                    // itself, so `a\"b` becomes `a\\\"b` inside the quotes.
                    line.Append( '\\', backslashes * 2 + 1 ).Append( '"' );
                    index++;
                }
                else
                    line.Append( '\\', backslashes );
            }
            else if( next == '"' )
                line.Append( "\\\"" );
            else
                line.Append( next );
        }

        return line.Append( '"' ).ToString();
    }
}

/// <summary>
/// The command line `OuterAccordUpdater` is started with. One builder and one
/// parser, because the two sides meet only through this:
///
/// - options are taken until `--`;
/// - everything after `--` is passed on to the restarted game as it stands.
/// </summary>
public sealed record UpdaterCommandLine( string InstallDir,
                                         string PlanFile,
                                         int GamePid,
                                         string RestartExecutable,
                                         IReadOnlyList<string> RestartArguments )
{
    public const string Usage = "OuterAccordUpdater --install=<folder> --plan=<plan.json> --pid=<game process id> --restart=<executable> -- [arguments for the restarted game]";

    /// <summary>How long to wait for the game to exit.</summary>
    public static readonly TimeSpan MaxWaitForGame = TimeSpan.FromSeconds( 60 );

    public IReadOnlyList<string> ToArguments()
    {
        // `--` is always written, even with no restart arguments, so a restart argument that looks
        // like `--pid=1` is never read as an option. Parse of this list gives back an equal
        // record.
        List<string> arguments = [ "--install=" + InstallDir, "--plan=" + PlanFile,
                                   "--pid=" + GamePid.ToString( CultureInfo.InvariantCulture ),
                                   "--restart=" + RestartExecutable, "--" ];
        arguments.AddRange( RestartArguments );

        return arguments;
    }

    public static UpdaterCommandLine Parse( IReadOnlyList<string> args )
    {
        string? install = null;
        string? plan = null;
        string? pid = null;
        string? restart = null;
        List<string> restartArguments = [];

        int index = 0;
        while( index < args.Count )
        {
            string argument = args[ index ];

            // Only the first `--` ends the options; later ones go to the game unchanged.
            if( argument == "--" )
            {
                index++;
                break;
            }

            // Options come in any order; the empty block means one of them matched.
            if( Take( argument, "--install=", ref install ) || Take( argument, "--plan=", ref plan )
                || Take( argument, "--pid=", ref pid ) || Take( argument, "--restart=", ref restart ) )
            { }
            else throw new ArgumentException( $"unknown argument \"{argument}\"\n{Usage}" );

            index++;
        }

        for( ; index < args.Count; index++ ) restartArguments.Add( args[ index ] );

        // An option given with an empty value, such as `--plan=`, counts as missing.
        if( string.IsNullOrEmpty( install ) ) throw new ArgumentException( $"--install is missing\n{Usage}" );
        if( string.IsNullOrEmpty( plan ) ) throw new ArgumentException( $"--plan is missing\n{Usage}" );
        if( string.IsNullOrEmpty( restart ) ) throw new ArgumentException( $"--restart is missing\n{Usage}" );
        // NumberStyles.None allows digits only, so `+5`, ` 5` and `-1` are rejected; 0 is rejected
        // as well.
        if( !int.TryParse( pid, NumberStyles.None, CultureInfo.InvariantCulture, out int gamePid ) || gamePid <= 0 )
            throw new ArgumentException( $"--pid is missing or not a process id\n{Usage}" );

        return new( install, plan, gamePid, restart, restartArguments.AsReadOnly() );
    }

    private static bool Take( string arg, string prefix, ref string? value )
    {
        if( !arg.StartsWith( prefix, StringComparison.Ordinal ) ) return false;
        // A repeat throws rather than overriding; `prefix[..^1]` drops the `=`, so the message
        // names `--plan`.
        if( value != null ) throw new ArgumentException( $"{prefix[ ..^1 ]} is given twice\n{Usage}" );

        value = arg[ prefix.Length.. ];
        return true;
    }

    // The restart arguments are compared by content, not by list instance.
    public bool Equals( UpdaterCommandLine? other )
    {
        return other is not null
               && InstallDir == other.InstallDir
               && PlanFile == other.PlanFile
               && GamePid == other.GamePid
               && RestartExecutable == other.RestartExecutable
               && RestartArguments.SequenceEqual( other.RestartArguments );
    }

    public override int GetHashCode()
    {
        // Hashing only the count stays consistent with Equals, since equal sequences have equal
        // counts.
        return HashCode.Combine( InstallDir, PlanFile, GamePid, RestartExecutable, RestartArguments.Count );
    }
}

/// <summary>
/// What the helper is to put in place for a prepared update.
/// </summary>
public sealed class UpdatePlan
{
    /// <summary>The one format this build of the helper reads and writes.</summary>
    public const int CurrentFormat = 1;

    public int Build { get; }
    public string Version { get; }

    /// <summary>
    /// What the helper swaps; `release.json` always last.
    /// </summary>
    public IReadOnlyList<PlanEntry> Entries { get; }

    private UpdatePlan( int build, string version, IEnumerable<PlanEntry> entries )
    {
        if( build < 1 ) throw new ReleaseException( $"plan: build {build}" );
        if( ReleaseManifest.VersionProblem( version ) is { } versionProblem )
            throw new ReleaseException( $"plan: version \"{version}\": {versionProblem}" );

        List<PlanEntry> list = entries.ToList();

        // Paths differing only in case count as one file, so `A.dll` and `a.dll` together are
        // rejected.
        var seen = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
        foreach( PlanEntry entry in list )
        {
            if( ReleasePaths.Problem( entry.Path, true ) is { } pathProblem )
                throw new ReleaseException( $"plan: bad path \"{entry.Path}\": {pathProblem}" );
            if( !ReleaseHash.IsValid( entry.Sha256 ) )
                throw new ReleaseException( $"plan: \"{entry.Path}\": its sha256 is not 64 lower-case hex digits" );
            if( entry.Size < 0 ) throw new ReleaseException( $"plan: \"{entry.Path}\": a negative size" );
            if( !seen.Add( entry.Path ) ) throw new ReleaseException( $"plan: \"{entry.Path}\" is listed twice" );
        }

        Build = build;
        Version = version;
        // release.json is moved after every other entry; the rest keep their order.
        Entries = list.Where( e => !e.IsReleaseFile ).Concat( list.Where( e => e.IsReleaseFile ) ).ToList().AsReadOnly();
    }

    /// <summary>What the verified release makes the game's folder contain.</summary>
    public static UpdatePlan For( VerifiedRelease release, InstallCheckResult check )
    {
        // && binds first: the check is refused for another build, or for another manifest object
        // whose file list also differs.
        if( check.Build != release.Build || !ReferenceEquals( check.Manifest, release.Manifest ) && !SameFiles( check.Manifest, release.Manifest ) )
            throw new ArgumentException( $"the check was against build {check.Build}, not the release's build {release.Build}", nameof( check ) );

        // Only the files the check found needed are planned; release.json is added regardless.
        List<PlanEntry> entries = check.Needed.Select( f => new PlanEntry( f.Path, f.Sha256, f.Size ) ).ToList();

        entries.Add( new PlanEntry( "release.json", release.ReleaseSha256, release.ReleaseJson.Length ) );
        return new( release.Build, release.Version, entries );
    }

    /// <summary>
    /// Whether the plan swaps anything besides `release.json`.
    /// </summary>
    public bool NeedsRestart => Entries.Any( e => !e.IsReleaseFile );

    /// <summary>Whether the plan swaps this specific file.</summary>
    public bool Replaces( string path ) => Entries.Any( e => e.Path.Equals( path, StringComparison.OrdinalIgnoreCase ) );

    /// <summary>
    /// This plan down to the one entry for this path, or `null` if it has none.
    /// </summary>
    public UpdatePlan? Only( string path )
    {
        PlanEntry? entry = Entries.FirstOrDefault( e => e.Path.Equals( path, StringComparison.OrdinalIgnoreCase ) );
        // Goes through the constructor, so the one-entry plan is validated again.
        return entry == null ? null : new( Build, Version, [ entry ] );
    }

    /// <summary>
    /// With the entry for this path left out.
    /// </summary>
    public UpdatePlan Without( string path ) => new( Build, Version, Entries.Where( e => !e.Path.Equals( path, StringComparison.OrdinalIgnoreCase ) ) );

    /// <summary>What the staging has to hold - each release file once.</summary>
    public long DownloadBytes => Entries.Where( e => !e.IsReleaseFile ).DistinctBy( e => e.Sha256 ).Sum( e => e.Size );

    public byte[] ToJsonBytes()
    {
        using MemoryStream stream = new();
        using( Utf8JsonWriter writer = new( stream, new JsonWriterOptions { Indented = true } ) )
        {
            writer.WriteStartObject();
            writer.WriteNumber( "format", CurrentFormat );
            writer.WriteNumber( "build", Build );
            writer.WriteString( "version", Version );
            writer.WriteStartArray( "files" );

            foreach( PlanEntry entry in Entries )
            {
                writer.WriteStartObject();
                writer.WriteString( "path", entry.Path );
                writer.WriteString( "sha256", entry.Sha256 );
                writer.WriteNumber( "size", entry.Size );
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    public static UpdatePlan Parse( ReadOnlySpan<byte> utf8Json )
    {
        JsonDocument document;
        // JsonDocument.Parse takes memory, not a span, so the bytes are copied first.
        try { document = JsonDocument.Parse( utf8Json.ToArray() ); }
        catch( JsonException e ) { throw new ReleaseException( "plan: not JSON", e ); }

        using( document )
        {
            JsonElement root = document.RootElement;
            if( root.ValueKind != JsonValueKind.Object ) throw new ReleaseException( "plan: not a JSON object" );

            int format = ReleaseManifest.Int( root, "format" );
            // Checked before any other field, so a plan in another format fails on this message
            // rather than on a field.
            if( format != CurrentFormat ) throw new ReleaseException( $"plan: format {format}, this helper reads {CurrentFormat}" );

            if( !root.TryGetProperty( "files", out JsonElement files ) || files.ValueKind != JsonValueKind.Array )
                throw new ReleaseException( "plan: \"files\" is missing or not a list" );

            List<PlanEntry> entries = [];
            foreach( JsonElement item in files.EnumerateArray() )
            {
                if( item.ValueKind != JsonValueKind.Object ) throw new ReleaseException( "plan: a file entry is not a JSON object" );

                entries.Add( new( ReleaseManifest.Str( item, "path" ),
                                  ReleaseManifest.Str( item, "sha256" ),
                                  ReleaseManifest.Long( item, "size" ) ) );
            }

            // The constructor validates build, version and every entry together.
            return new( ReleaseManifest.Int( root, "build" ), ReleaseManifest.Str( root, "version" ), entries );
        }
    }

    public void Save( string path ) => AtomicFile.Write( path, ToJsonBytes() );

    public static UpdatePlan Load( string path )
    {
        byte[] bytes;
        // Read failures become ReleaseException, the same type as for bad content, so callers
        // handle one kind.
        try { bytes = File.ReadAllBytes( path ); }
        catch( Exception e ) when( e is IOException or UnauthorizedAccessException )
        { throw new ReleaseException( $"plan: {path} could not be read: {e.Message}", e ); }

        return Parse( bytes );
    }

    private static bool SameFiles( ReleaseManifest a, ReleaseManifest b )
    {
        // Files are compared pairwise in order, so the same files listed in another order count as
        // different.
        return a.Files.Count == b.Files.Count && a.Files.Zip( b.Files ).All( p => p.First == p.Second );
    }
}

/// <summary>One file the plan swaps.</summary>
public sealed record PlanEntry( string Path, string Sha256, long Size )
{
    /// <summary>
    /// Matched case-insensitively, so `Release.json` also counts as the release file.
    /// </summary>
    public bool IsReleaseFile => Path.Equals( "release.json", StringComparison.OrdinalIgnoreCase );
}
