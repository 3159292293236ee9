using System.Diagnostics;
using Dalsavan.Application.Accounts;
using Dalsavan.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dalsavan.Tests.Library;

/// <summary>
/// A data folder of its own, the stand-in store tools first on PATH (fast install steps) and the
/// services as AddDalsavanInfrastructure joins them. Dispose restores the environment and ends the
/// stand-in games started from the data folder.
/// </summary>
internal sealed class StubToolsEnvironment : IDisposable
{
    private readonly Dictionary<string, string?> _saved = [];

    public StubToolsEnvironment()
    {
        Set("DALSAVAN_DATA_DIR", DataDir);
        Set("STUB_TOOL_STEP_SECONDS", "0.05");
        Set("NILE_PATH", null);
        // No backend here: Steam's library read fails the same way on every machine.
        Set("DALSAVAN_API_URL", "http://127.0.0.1:1");
        Set("PATH", StubBin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Services = new ServiceCollection().AddDalsavanInfrastructure().BuildServiceProvider();
    }

    public string DataDir { get; } = Directory.CreateTempSubdirectory("dalsavan-library-").FullName;
    public ServiceProvider Services { get; }
    public string? OriginalPath => _saved["PATH"];

    public static string StubBin
    {
        get
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "Dalsavan.sln")))
            {
                directory = directory.Parent!;
            }

            return Path.Combine(directory.FullName, "stubs", "bin");
        }
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public IProviderAccountConnector Connector(string providerId)
        => Services.GetServices<IProviderAccountConnector>().Single(connector => connector.ProviderId == providerId);

    public async Task SignInAsync()
    {
        Assert.True((await Connector("epic").CompleteConnectAsync("codigo-epic")).Success);
        var amazon = Connector("amazon");
        Assert.True((await amazon.BeginConnectAsync()).Success);
        var result = await amazon.CompleteConnectAsync("https://www.amazon.com/ap/maplanding?openid.oa2.authorization_code=ANXyz&x=1");
        Assert.True(result.Success, result.Error);
    }

    /// <summary>A shell program in the data folder that writes its arguments to args.txt beside it.</summary>
    public string WriteProgram(string name)
    {
        var path = Path.Combine(DataDir, name);
        File.WriteAllText(path, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>Running processes named name whose command line is under the data folder.</summary>
    public Process[] GameProcesses(string name)
        => Process.GetProcessesByName(name).Where(process => CommandLine(process.Id).Contains(DataDir)).ToArray();

    public void Dispose()
    {
        Services.Dispose();
        foreach (var process in Process.GetProcesses().Where(process => CommandLine(process.Id).Contains(DataDir)))
        {
            process.Kill(entireProcessTree: true);
        }

        foreach (var (name, value) in _saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        Directory.Delete(DataDir, recursive: true);
    }

    private void Set(string name, string? value)
    {
        _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    private static string CommandLine(int processId)
    {
        try
        {
            return File.ReadAllText($"/proc/{processId}/cmdline");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }
}

/// <summary>An IProgress that reports on the caller's thread.</summary>
internal sealed class Sink<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
