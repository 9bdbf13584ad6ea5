using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;

namespace ManKind.Net.Update;

/// <summary>
/// Where the updater keeps things inside an install folder.
/// </summary>
public static class UpdateLayout
{
    /// <summary>Everything the updater owns.</summary>
    public static string Folder( string installDir )
    {
        return Path.Combine( installDir, "update" );
    }

    /// <summary>The verified release downloaded and waiting to be put in place.</summary>
    public static string StagingFolder( string installDir )
    {
        return Path.Combine( Folder( installDir ), "staging" );
    }

    /// <summary>
    /// Each file being replaced, for as long as the apply runs.
    /// </summary>
    public static string BackupFolder( string installDir )
    {
        return Path.Combine( Folder( installDir ), "backup" );
    }

    /// <summary>The plan the launcher hands to the helper. Removed by the clean-up.</summary>
    public static string PlanFile( string installDir )
    {
        return Path.Combine( Folder( installDir ), "plan.json" );
    }

    /// <summary>What the helper writes along the way. Survives, so a failure can be read after a restart.</summary>
    public static string LogFile( string installDir )
    {
        return Path.Combine( Folder( installDir ), "update.log" );
    }

    /// <summary>The helper's outcome, read once by the launcher and then deleted.</summary>
    public static string ResultFile( string installDir )
    {
        return Path.Combine( Folder( installDir ), "result.json" );
    }

    /// <summary>
    /// The staged copy of a release file, named for its content and nothing else.
    /// </summary>
    public static string StagedFile( string installDir, string sha256 )
    {
        // Checked first, so only a value ReleaseHash accepts becomes the file name, never an
        // arbitrary path.
        if( !ReleaseHash.IsValid( sha256 ) ) throw new ArgumentException( "not a sha256", nameof( sha256 ) );
        return Path.Combine( StagingFolder( installDir ), sha256 );
    }

    /// <summary>
    /// Whether the folder can be written to at all, and if not, why.
    /// </summary>
    public static bool CanWrite( string installDir, [ NotNullWhen( false ) ] out string? problem )
    {
        // A random suffix keeps two checks, or a probe left by a crash, from colliding.
        string probe = Path.Combine( Folder( installDir ),
                                     ".write-check-" + Guid.NewGuid().ToString( "N" )[ ..8 ] );

        try
        {
            // The folder may not exist yet; creating it is part of what is tested.
            Directory.CreateDirectory( Folder( installDir ) );
            File.WriteAllBytes( probe, [ 1 ] );
            File.Delete( probe );
            problem = null;
            return true;
        }
        catch( Exception e ) when( e is IOException or UnauthorizedAccessException or NotSupportedException )
        {
            problem = e.Message;
            return false;
        }
    }

    /// <summary>
    /// Removes what this run has left behind: the staging area, the backup tree,
    /// the plan and any stray temporary release file.
    /// </summary>
    public static void CleanUp( string installDir )
    {
        // Each item has its own try, so one locked folder does not stop the rest. The log and the
        // result are kept.
        foreach( string folder in new[] { StagingFolder( installDir ), BackupFolder( installDir ) } )
        {
            try { DeleteTree( folder ); } catch( Exception e ) when( e is IOException or UnauthorizedAccessException ) { }
        }
        try { DeleteFile( PlanFile( installDir ) ); } catch( Exception e ) when( e is IOException or UnauthorizedAccessException ) { }

        // Strays are searched for in the install folder itself, where release.json lives, not
        // under update.
        try
        {
            // An atomic write of `release.json` can leave one behind if it dies
            // between writing and swapping.
            foreach( string stray in Directory.EnumerateFiles( installDir, ".release.json.*.tmp" ) )
                DeleteFile( stray );
        }
        catch( Exception e ) when( e is IOException or UnauthorizedAccessException ) { }
    }

    /// <summary>
    /// Makes the file ordinary, so it can be replaced or deleted. Folders are left
    /// alone, and a missing file is not an error.
    /// </summary>
    public static void MakeWritable( string path )
    {
        try
        {
            FileAttributes attributes = File.GetAttributes( path );
            // Only ReadOnly is cleared and other attributes are kept; a folder's ReadOnly is left
            // alone.
            if( ( attributes & FileAttributes.ReadOnly ) != 0 && ( attributes & FileAttributes.Directory ) == 0 )
                File.SetAttributes( path, attributes & ~FileAttributes.ReadOnly );
        }
        catch( Exception e ) when( e is FileNotFoundException or DirectoryNotFoundException ) { }
    }

    /// <summary>Deletes a file that may be read-only. Missing is not an error.</summary>
    public static void DeleteFile( string path )
    {
        MakeWritable( path );
        File.Delete( path );
    }

    /// <summary>Deletes a folder that may hold read-only files. Missing is not an error.</summary>
    public static void DeleteTree( string dir )
    {
        if( !Directory.Exists( dir ) ) return;

        // `Directory.Delete` cannot remove a file with `ReadOnly` set - so make
        // everything writable first.
        foreach( string file in Directory.EnumerateFiles( dir, "*", SearchOption.AllDirectories ) )
            MakeWritable( file );

        Directory.Delete( dir, recursive: true );
    }

    /// <summary>
    /// The outcome the helper left behind, or `null`. Read once and deleted, so it
    /// cannot be reported twice; a result that cannot be read is deleted too.
    /// </summary>
    public static ApplyResult? TakeLastResult( string installDir )
    {
        string file = ResultFile( installDir );

        try
        {
            if( !File.Exists( file ) ) return null;

            ApplyResult? result = JsonSerializer.Deserialize( File.ReadAllBytes( file ), UpdateJson.Default.ApplyResult );
            // Deleted before returning, so a crash after this cannot report the same result again.
            // A literal `null` in the file yields null.
            DeleteFile( file );

            return result;
        }
        catch( Exception e ) when( e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException )
        {
            // An unreadable result is deleted too, so it does not fail every later start; a failed
            // delete is ignored.
            try { DeleteFile( file ); } catch( Exception f ) when( f is IOException or UnauthorizedAccessException ) { }
            return null;
        }
    }

    /// <remarks>Best-effort: a lost result is not worth dying over.</remarks>
    public static void WriteResult( string installDir, ApplyResult result )
    {
        try
        {
            // Written atomically, so the launcher never reads a half-written result.
            AtomicFile.Write( ResultFile( installDir ),
                              JsonSerializer.SerializeToUtf8Bytes( result, UpdateJson.Default.ApplyResult ) );
        }
        catch( Exception e ) when( e is IOException or UnauthorizedAccessException ) { }
    }

    /// <summary>
    /// Appends to the update log. Best-effort - a locked log must not stop an
    /// update.
    /// </summary>
    public static void Log( string installDir, string line )
    {
        try
        {
            Directory.CreateDirectory( Folder( installDir ) );

            // UTC with the invariant culture, so stamps read alike and sort on any machine.
            string stamp = DateTimeOffset.UtcNow.ToString( "yyyy-MM-dd HH:mm:ss'Z'",
                                                           System.Globalization.CultureInfo.InvariantCulture );
            // A read-only log would make the append fail, so that flag is cleared first.
            MakeWritable( LogFile( installDir ) );
            File.AppendAllText( LogFile( installDir ), $"{stamp} {line}{Environment.NewLine}", System.Text.Encoding.UTF8 );
        }
        catch( Exception e ) when( e is IOException or UnauthorizedAccessException ) { }
    }
}
