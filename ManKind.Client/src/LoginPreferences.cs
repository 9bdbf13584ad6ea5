/*
 * Remembers, per server, the last user name and, on Windows only, a password sealed for the
 * current Windows account. Everything is kept in a Godot ConfigFile with one section per gateway
 * and pin. Load and ForServer build an instance and then Read its section. SaveSuccessfulLogin and
 * ForgetPassword change the in-memory state and then Write. Write reloads the existing file, so
 * other servers' sections survive, and replaces only this section. A password is stored as UTF-8
 * bytes sealed by Dpapi and then Base64-encoded; Read reverses those steps, and Notice keeps the
 * latest failure.
 */
using System.Runtime.InteropServices;
using Godot;

namespace ManKind.Client;

/// <summary>
/// What the login screen remembers for one gateway and pin: the last user name, and on Windows the
/// password when the player asked for it, sealed for the Windows account (DPAPI). Kept in
/// <c>login.cfg</c> beside the settings file; with no settings file nothing is saved.
/// </summary>
public sealed class LoginPreferences
{
    readonly string _path, _section;
    /// <summary>
    /// Holds the plain password only while RememberPassword is true; otherwise it is empty.
    /// </summary>
    string _password = "";

    public string UserName { get; private set; } = "";
    public bool RememberPassword { get; private set; }
    /// <summary>The last thing that went wrong, said to the player by the menu; null when all is well.</summary>
    public string Notice { get; private set; }
    /// <summary>
    /// Both a file to write and Windows are needed, because sealing goes through crypt32.
    /// </summary>
    public bool CanRememberPassword => _path != null && OperatingSystem.IsWindows();

    LoginPreferences(string path, string gateway, string pin)
    {
        _path = path;
        // The section key ignores surrounding spaces and trailing slashes: gateway " host:7000/ "
        // with pin " 12 " gives "host:7000|12".
        _section = (gateway ?? "").Trim().TrimEnd('/') + "|" + (pin ?? "").Trim();
    }

    /// <summary>Reads what is saved for this server; <paramref name="useDefaults"/> reads nothing.</summary>
    public static LoginPreferences Load(string gateway, string pin, bool useDefaults = false)
    {
        // With no settings file, FileFor yields a null path, so Read does nothing and every Write
        // fails with a Notice.
        var p = new LoginPreferences(FileFor(GameSettings.FilePath), gateway, pin);
        if (!useDefaults) p.Read();
        return p;
    }

    /// <summary>The same file, read for another gateway and pin.</summary>
    public LoginPreferences ForServer(string gateway, string pin)
    {
        // Keeps the same file path but starts with fresh state and a fresh Notice for the new
        // section.
        var p = new LoginPreferences(_path, gateway, pin);
        p.Read();
        return p;
    }

    /// <summary>
    /// The typed name is trimmed and compared without case, so "Pilot " matches a saved "pilot";
    /// any other name gets an empty password.
    /// </summary>
    public string PasswordForUser(string name) =>
        RememberPassword && string.Equals(name?.Trim(), UserName, StringComparison.OrdinalIgnoreCase) ? _password : "";

    public bool ForgetPassword()
    {
        // With nothing remembered, this succeeds without touching the file.
        if (!RememberPassword) return true;
        RememberPassword = false;
        _password = "";
        return Write();
    }

    public bool SaveSuccessfulLogin(string userName, string password, bool remember)
    {
        UserName = userName.Trim();
        // A remember request is dropped when sealing is impossible or the password is empty.
        RememberPassword = remember && CanRememberPassword && password.Length > 0;
        _password = RememberPassword ? password : "";
        return Write();
    }

    static string FileFor(string settings)
    {
        if (settings == null) return null;
        string full = settings.StartsWith("user://") || settings.StartsWith("res://") ? ProjectSettings.GlobalizePath(settings) : settings;
        string folder = Path.GetDirectoryName(full);
        // A bare file name has no folder, and then nothing is saved.
        return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, "login.cfg");
    }

    void Read()
    {
        // A missing file is not an error: the defaults simply stay.
        if (_path == null || !File.Exists(_path)) return;
        var cfg = new ConfigFile();
        var read = cfg.Load(_path);
        if (read != Error.Ok)
        {
            Notice = $"Saved login preferences could not be read ({read}).";
            return;
        }
        UserName = (string)cfg.GetValue(_section, "user", "");
        string sealedPassword = (string)cfg.GetValue(_section, "password", "");
        // Where sealing is impossible, a stored password is ignored, though the user name is still
        // used.
        if (sealedPassword.Length == 0 || !CanRememberPassword) return;
        try
        {
            // Bad Base64 throws FormatException, and a DPAPI failure throws
            // InvalidOperationException from Dpapi. RememberPassword turns on only after decoding
            // succeeds.
            _password = System.Text.Encoding.UTF8.GetString(Dpapi(Convert.FromBase64String(sealedPassword), false));
            RememberPassword = true;
        }
        catch (Exception e) when (e is FormatException or InvalidOperationException)
        {
            Notice = "The saved password could not be read; please enter it again.";
        }
    }

    bool Write()
    {
        if (_path == null)
        {
            Notice = "Login preferences are not saved: no settings file is in use.";
            return false;
        }
        var cfg = new ConfigFile();
        // An existing file that cannot be read is replaced by an empty one, so its other sections
        // are lost on save.
        if (File.Exists(_path) && cfg.Load(_path) != Error.Ok) cfg = new ConfigFile();
        cfg.SetValue(_section, "user", UserName);
        try
        {
            // When the password is not remembered, an empty string overwrites any sealed one.
            cfg.SetValue(_section, "password", RememberPassword
                ? Convert.ToBase64String(Dpapi(System.Text.Encoding.UTF8.GetBytes(_password), true)) : "");
        }
        catch (InvalidOperationException)
        {
            Notice = "The password could not be sealed for this Windows account.";
            return false;
        }
        // The folder is created first so that Save does not fail on a fresh install.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var error = cfg.Save(_path);
        // A successful save clears any earlier notice.
        Notice = error == Error.Ok ? null : $"Login preferences could not be saved ({error}).";
        return error == Error.Ok;
    }

    /// <summary>
    /// Laid out like the Win32 DATA_BLOB: a byte count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Blob { public int Size; public IntPtr Data; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptProtectData(ref Blob input, string description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, ref Blob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, ref Blob output);

    [DllImport("kernel32.dll")]
    static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>Seals or opens bytes for the current Windows account (CRYPTPROTECT_UI_FORBIDDEN).</summary>
    static byte[] Dpapi(byte[] data, bool protect)
    {
        // Pinning keeps the garbage collector from moving the array while native code reads it.
        var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        var input = new Blob { Size = data.Length, Data = handle.AddrOfPinnedObject() };
        var output = new Blob();
        try
        {
            bool ok = protect
                ? CryptProtectData(ref input, "ManKind login", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, ref output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, ref output);
            if (!ok) throw new InvalidOperationException("DPAPI error " + Marshal.GetLastWin32Error());
            // DPAPI allocates the output itself. It is copied into a managed array here and
            // released with LocalFree in the finally block.
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        }
        finally
        {
            handle.Free();
            // Both releases run even when the call failed; output is freed only if DPAPI filled
            // it.
            if (output.Data != IntPtr.Zero) LocalFree(output.Data);
        }
    }
}
