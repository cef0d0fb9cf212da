/*
 * Appends an exception report to a text file and returns the file's path, or null when writing
 * fails. The report holds the time, context, executable path, build and runtime version.
 */
using System.IO;
using System.Reflection;

namespace TorlaRa;

internal static class CrashLog
{
    private static readonly object _lock = new();

    // Startup can fail before Dispatcher exists, so the entry is written directly
    // and any failure while writing is swallowed.
    internal static string? Write(object? error, string context, string? directory = null)
    {
        try
        {
            directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TorlaRa", "logs");
            // The name holds the UTC time to the second and the process id, so failures in one
            // process within the same second append to one file.
            var fileName = $"crash-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.txt";
            var path = Path.Combine(directory, fileName);
            var build = typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            var text = $"{DateTimeOffset.Now:O} {context}\nExecutable: {Environment.ProcessPath}\nBuild: {build}\nRuntime: {Environment.Version}\n{error}\n\n";
            // Serializes writes from different threads of this process.
            lock (_lock)
            {
                Directory.CreateDirectory(directory);
                File.AppendAllText(path, text);
            }
            return path;
        }
        catch
        {
            return null;
        }
    }
}
