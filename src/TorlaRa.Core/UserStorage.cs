/*
 * Opens the per-user database only after checking that the file Windows actually opens is the
 * requested path. Open runs Validate and then constructs Store. Validate opens either the existing
 * file read-only or, when the file is missing and writing is allowed, a uniquely named probe in
 * the same folder. It then asks Windows for the open handle's final path and throws if that
 * differs, deleting any probe afterwards.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TorlaRa.Core;

public static class UserStorage
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, System.Text.StringBuilder path,
        uint size, uint flags);

    public static string DatabasePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorlaRa", "torlara.sqlite");

    /// <summary>Validates and opens the per-user database.</summary>
    public static Store Open(bool readOnly = false)
    {
        Validate(DatabasePath, readOnly);
        return new Store(DatabasePath, readOnly);
    }

    /// <summary>Creates/opens the exact user_data path and fails if MSIX/PSF redirected it anywhere else.</summary>
    public static void Validate(string path, bool readOnly = false)
    {
        // The absolute form is needed because it is compared below with the fully resolved path
        // Windows returns.
        path = Path.GetFullPath(path);
        string? probe = null;
        try
        {
            // A missing database is never created here; a throwaway probe tests the folder
            // instead, and in read-only mode a missing file makes the Open below throw.
            if (!File.Exists(path) && !readOnly)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                probe = Path.Combine(Path.GetDirectoryName(path)!, ".storage-check-" + Guid.NewGuid().ToString("N"));
            }
            // CreateNew fails if the probe name already exists, so the probe deleted in finally is
            // always one this call made.
            using var stream = new FileStream(probe ?? path, probe == null ? FileMode.Open : FileMode.CreateNew,
                probe == null ? FileAccess.Read : FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            // On other systems a successful open is the whole check.
            if (!OperatingSystem.IsWindows()) return;
            // The open handle is authoritative: Windows returns the physical path selected by redirection.
            var builder = new System.Text.StringBuilder(32 * 1024);
            var length = GetFinalPathNameByHandle(stream.SafeFileHandle, builder, (uint)builder.Capacity, 0);
            // Zero signals failure, and a value at or above the capacity means the buffer was too
            // small.
            if (length == 0 || length >= builder.Capacity)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            var resolved = builder.ToString();
            // Stripping the prefix turns \\?\C:\Data\torlara.sqlite into C:\Data\torlara.sqlite,
            // so it can match the requested form.
            if (resolved.StartsWith(@"\\?\", StringComparison.Ordinal))
                resolved = resolved[4..];
            if (!string.Equals(resolved, probe ?? path, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"Windows redirected TorlaRa's data to {resolved}. Start TorlaRa from its " +
                    $"Windows desktop shortcut to use the shared user-data folder: {Path.GetDirectoryName(path)}.");
        }
        finally
        { if (probe != null && File.Exists(probe)) File.Delete(probe); }
    }
}
