/*
 * Runs small sh scripts through ProcessRunner to test its three entry points. These are the
 * buffered RunAsync, the line-by-line RunStreamingAsync and StartAndProbeAsync. The tests check
 * exit codes, captured output, both kinds of timeout, cancellation, and a program that cannot
 * start. Nothing here changes process variables, so the class stays outside the Environment
 * collection.
 */
using System.Diagnostics;
using Dalsavan.Infrastructure.Processes;
using Xunit;

namespace Dalsavan.Tests.Library;

public sealed class ProcessRunnerTests
{
    private readonly ProcessRunner _runner = new();

    [Fact]
    public async Task Run_gives_the_exit_code_and_both_outputs()
    {
        // The script writes one line to each stream and then exits with 3; both outputs keep their
        // trailing newline.
        var result = await _runner.RunAsync("sh", ["-c", "echo saida; echo erro >&2; exit 3"], TimeSpan.FromSeconds(30));

        Assert.Equal((3, "saida\n", "erro\n", false), (result.ExitCode, result.StandardOutput, result.StandardError, result.TimedOut));
    }

    [Fact]
    public async Task A_program_that_cannot_start_gives_minus_one()
    {
        // A missing program doesn't throw; it yields -1 and an error text naming the program.
        var result = await _runner.RunAsync("dalsavan-programa-inexistente", [], TimeSpan.FromSeconds(30));

        Assert.Equal(-1, result.ExitCode);
        Assert.Contains("dalsavan-programa-inexistente", result.StandardError);
    }

    [Fact]
    public async Task Streaming_reports_each_output_line_in_order()
    {
        var lines = new List<string>();

        // Each line reaches the sink without its newline, in the order printed.
        var result = await _runner.RunStreamingAsync("sh", ["-c", "for i in 1 2 3; do echo linha$i; done"], new Sink<string>(lines.Add));

        Assert.True(result.Success);
        Assert.Equal(["linha1", "linha2", "linha3"], lines);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_timeout_kills_the_program_and_its_children(bool idle)
    {
        var watch = Stopwatch.StartNew();
        string[] arguments = ["-c", "echo comecou; sleep 20; echo fim"];

        // After the first line, the script is silent for 20 s. This trips the 500 ms idle timeout
        // in streaming mode and the 500 ms total timeout in buffered mode.
        var result = idle
            ? await _runner.RunStreamingAsync("sh", arguments, new Sink<string>(_ => { }), idleTimeout: TimeSpan.FromMilliseconds(500))
            : await _runner.RunAsync("sh", arguments, TimeSpan.FromMilliseconds(500));

        Assert.True(result.TimedOut);
        Assert.False(result.Success);
        // The 10 s upper bound is well under the script's 20 s sleep, so the call must return
        // without waiting for it.
        Assert.InRange(watch.Elapsed.TotalSeconds, 0.4, 10);
    }

    [Fact]
    public async Task Cancellation_kills_the_program_and_throws()
    {
        var watch = Stopwatch.StartNew();
        // The token cancels after 300 ms; streaming then throws instead of returning a result.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => _runner.RunStreamingAsync("sh", ["-c", "sleep 20"], new Sink<string>(_ => { }), cancellation.Token));

        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Probe_tells_a_running_program_from_one_that_exited()
    {
        // After 300 ms the sleeping script is still running, and the probe gives its process id,
        // which the test uses to kill it.
        var running = await _runner.StartAndProbeAsync("sh", ["-c", "sleep 20"], TimeSpan.FromMilliseconds(300));
        using var process = Process.GetProcessById(running.ProcessId!.Value);
        process.Kill();

        // This script exits with 2 inside the probe window, so the probe reports its exit code and
        // output instead of a running process.
        var exited = await _runner.StartAndProbeAsync("sh", ["-c", "echo falhou; exit 2"], TimeSpan.FromSeconds(10));

        Assert.Equal((true, true, null), (running.Started, running.IsRunning, running.ExitCode));
        Assert.Equal((false, 2, "falhou"), (exited.IsRunning, exited.ExitCode, exited.Output.Trim()));
    }
}
