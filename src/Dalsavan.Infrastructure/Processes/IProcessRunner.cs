/*
 * Declares the ways infrastructure code launches external programs: run with a timeout, run while
 * passing output lines to an IProgress, start and probe for a set time, or open in an interactive
 * terminal.
 */
namespace Dalsavan.Infrastructure.Processes;

public interface IProcessRunner
{
    Task<ProcessRunResult> RunAsync(
        string executable,
        IReadOnlyList<string> arguments,
        TimeSpan timeout,
        CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, string>? environment = null);

    /// <summary>
    /// Unlike RunAsync, no overall timeout is passed, only an optional idleTimeout that may be
    /// null.
    /// </summary>
    Task<ProcessRunResult> RunStreamingAsync(
        string executable,
        IReadOnlyList<string> arguments,
        IProgress<string> output,
        CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, string>? environment = null,
        TimeSpan? idleTimeout = null);

    /// <summary>
    /// Returns a ProcessProbeResult rather than a ProcessRunResult.
    /// </summary>
    Task<ProcessProbeResult> StartAndProbeAsync(
        string executable,
        IReadOnlyList<string> arguments,
        TimeSpan probeTime,
        CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, string>? environment = null);

    /// <summary>
    /// Runs the given program in a new interactive terminal.
    /// </summary>
    Task<bool> StartInTerminalAsync(
        string executable,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken = default);
}
