using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace Dalsavan.Infrastructure.Processes;

/// <summary>
/// Runs external programs with System.Diagnostics.Process. A program that cannot be started gives
/// exit code -1 with the reason as its error output; a timeout or cancellation kills the whole
/// process tree.
/// </summary>
public sealed class ProcessRunner : IProcessRunner
{
    public Task<ProcessRunResult> RunAsync(
        string executable,
        IReadOnlyList<string> arguments,
        TimeSpan timeout,
        CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, string>? environment = null)
        => RunCoreAsync(executable, arguments, environment, null, timeout, false, cancellationToken);

    public Task<ProcessRunResult> RunStreamingAsync(
        string executable,
        IReadOnlyList<string> arguments,
        IProgress<string> output,
        CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, string>? environment = null,
        TimeSpan? idleTimeout = null)
        => RunCoreAsync(executable, arguments, environment, output, idleTimeout, true, cancellationToken);

    public async Task<ProcessProbeResult> StartAndProbeAsync(
        string executable,
        IReadOnlyList<string> arguments,
        TimeSpan probeTime,
        CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        var output = new StringBuilder();
        // Not disposed while the program runs: its output keeps being drained so a program that
        // writes does not block on a full pipe.
        var process = Create(executable, arguments, environment, output, null, null);
        if (TryStart(process) is { } error)
        {
            return new ProcessProbeResult(false, false, null, null, error);
        }

        using var probe = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        probe.CancelAfter(probeTime);
        try
        {
            await process.WaitForExitAsync(probe.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new ProcessProbeResult(true, true, null, process.Id, Text(output));
        }

        using (process)
        {
            return new ProcessProbeResult(true, false, process.ExitCode, process.Id, Text(output));
        }
    }

    public Task<bool> StartInTerminalAsync(
        string executable,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken = default)
    {
        foreach (var (terminal, prefix) in Terminals())
        {
            var info = new ProcessStartInfo(terminal) { UseShellExecute = false };
            foreach (var argument in prefix.Append(executable).Concat(arguments))
            {
                info.ArgumentList.Add(argument);
            }

            try
            {
                using var process = Process.Start(info);
                return Task.FromResult(process is not null);
            }
            catch (Win32Exception)
            {
                // This terminal is not installed; try the next one.
            }
        }

        return Task.FromResult(false);
    }

    private static IEnumerable<(string Terminal, string[] Prefix)> Terminals()
    {
        if (OperatingSystem.IsWindows())
        {
            yield return ("cmd.exe", ["/c", "start", "cmd.exe", "/k"]);
            yield break;
        }

        yield return ("x-terminal-emulator", ["-e"]);
        yield return ("gnome-terminal", ["--"]);
        yield return ("konsole", ["-e"]);
        yield return ("xfce4-terminal", ["-x"]);
        yield return ("xterm", ["-e"]);
    }

    /// <summary>
    /// With resetOnOutput the limit is an idle timeout, restarted by every line; without it, a
    /// limit on the whole run.
    /// </summary>
    private static async Task<ProcessRunResult> RunCoreAsync(
        string executable,
        IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string>? environment,
        IProgress<string>? lines,
        TimeSpan? limit,
        bool resetOnOutput,
        CancellationToken cancellationToken)
    {
        var output = new StringBuilder();
        var error = new StringBuilder();
        using var watch = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Action? onLine = resetOnOutput && limit is { } idle ? () => ResetTimer(watch, idle) : null;
        using var process = Create(executable, arguments, environment, output, error, line =>
        {
            onLine?.Invoke();
            lines?.Report(line);
        });
        if (TryStart(process) is { } startError)
        {
            return new ProcessRunResult(-1, string.Empty, startError);
        }

        if (limit is { } span)
        {
            watch.CancelAfter(span);
        }

        try
        {
            await process.WaitForExitAsync(watch.Token);
        }
        catch (OperationCanceledException)
        {
            Kill(process);
            cancellationToken.ThrowIfCancellationRequested();
            return new ProcessRunResult(-1, Text(output), Text(error), TimedOut: true);
        }

        return new ProcessRunResult(process.ExitCode, Text(output), Text(error));
    }

    private static void ResetTimer(CancellationTokenSource watch, TimeSpan idle)
    {
        try
        {
            watch.CancelAfter(idle);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private static Process Create(
        string executable,
        IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string>? environment,
        StringBuilder output,
        StringBuilder? error,
        Action<string>? onLine)
    {
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            info.Environment[name] = value;
        }

        var process = new Process { StartInfo = info };
        process.OutputDataReceived += (_, e) => Append(output, e.Data, onLine);
        process.ErrorDataReceived += (_, e) => Append(error ?? output, e.Data, onLine);
        return process;
    }

    private static void Append(StringBuilder target, string? line, Action<string>? onLine)
    {
        if (line is null)
        {
            return;
        }

        lock (target)
        {
            target.AppendLine(line);
        }

        onLine?.Invoke(line);
    }

    /// <summary>Starts the process and its output readers; returns the reason when it cannot start.</summary>
    private static string? TryStart(Process process)
    {
        try
        {
            process.Start();
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return $"{process.StartInfo.FileName}: {exception.Message}";
        }

        // Programs that ask for input get end-of-file instead of waiting forever.
        process.StandardInput.Close();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return null;
    }

    private static void Kill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit(5000);
        }
        catch (InvalidOperationException)
        {
            // Already exited.
        }
    }

    private static string Text(StringBuilder builder)
    {
        lock (builder)
        {
            return builder.ToString();
        }
    }
}
