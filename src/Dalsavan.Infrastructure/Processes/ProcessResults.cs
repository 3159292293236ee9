namespace Dalsavan.Infrastructure.Processes;

/// <summary>
/// How a finished run ended: its exit code (-1 when it never started or was killed), what it
/// wrote, and whether the timeout stopped it.
/// </summary>
public sealed record ProcessRunResult(int ExitCode, string StandardOutput, string StandardError, bool TimedOut = false)
{
    public bool Success => ExitCode == 0 && !TimedOut;
}

/// <summary>
/// A started program as seen after the probe time: still running, or exited with its code and
/// output.
/// </summary>
public sealed record ProcessProbeResult(bool Started, bool IsRunning, int? ExitCode, int? ProcessId, string Output);
