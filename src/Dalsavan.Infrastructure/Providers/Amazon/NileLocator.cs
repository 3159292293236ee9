/*
 * Finds a nile executable and caches the outcome, including a failed search, until Invalidate
 * clears it. Find runs the search under a lock, so concurrent callers share one result. Search
 * returns the first existing file from, in order, the NILE_PATH variable, the application-data
 * path, each PATH directory, then fixed per-platform locations, or null if none exists.
 */
using Dalsavan.Infrastructure.Platform;

namespace Dalsavan.Infrastructure.Providers.Amazon;

internal sealed class NileLocator
{
    private readonly object _sync = new();
    private string? _cachedPath;
    private bool _searched;

    public string? Find()
    {
        lock (_sync)
        {
            // A null result still counts as searched, so a missing tool is not looked for again
            // until Invalidate is called.
            if (_searched)
                return _cachedPath;
            _cachedPath = Search();
            _searched = true;
            return _cachedPath;
        }
    }

    public void Invalidate()
    {
        lock (_sync)
        {
            _searched = false;
            _cachedPath = null;
        }
    }

    private static string? Search()
    {
        var explicitPath = Environment.GetEnvironmentVariable("NILE_PATH");
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            // A directory gets the platform's file name appended, and any other value is tried as
            // the file itself; for example, on Linux a directory /opt/nile becomes /opt/nile/nile.
            var candidate = Directory.Exists(explicitPath)
                ? Path.Combine(explicitPath, OperatingSystem.IsWindows() ? "nile.exe" : "nile")
                : explicitPath;
            if (File.Exists(candidate))
                return candidate;
        }

        if (File.Exists(AppDataPaths.NileExecutable))
            return AppDataPaths.NileExecutable;

        var names = OperatingSystem.IsWindows()
            ? new[] { "nile.exe", "nile.cmd", "nile.bat" }
            : new[] { "nile" };

        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // Directories are tried in PATH order, and names in array order within each directory, so
        // nile.exe wins over nile.cmd in the same directory.
        foreach (var directory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        foreach (var name in names)
        {
            var candidate = Path.Combine(directory.Trim(), name);
            if (File.Exists(candidate))
                return candidate;
        }

        foreach (var candidate in KnownPaths())
        {
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    private static IEnumerable<string> KnownPaths()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        if (OperatingSystem.IsWindows())
        {
            yield return Path.Combine(home, ".local", "bin", "nile.exe");
            yield return Path.Combine(localAppData, "pipx", "venvs", "nile", "Scripts", "nile.exe");
        }
        else if (OperatingSystem.IsMacOS())
        {
            yield return Path.Combine(home, ".local", "bin", "nile");
            yield return "/opt/homebrew/bin/nile";
            yield return "/usr/local/bin/nile";
        }
        else
        {
            yield return Path.Combine(home, ".local", "bin", "nile");
            yield return "/usr/local/bin/nile";
            yield return "/usr/bin/nile";
        }
    }
}
