/*
 * Base for stores driven by a command-line tool such as legendary or nile. Subclasses supply the
 * executable, argument lists, account refresh and library parsing. This class runs the commands
 * and turns their exit status and output into ProviderActionResult or ProviderSyncException. The
 * install streams each output line into InstallTracker, which builds ProviderTaskProgress reports
 * and records the install folder. A cancelled install that is not kept for later has that folder
 * deleted. Sign-in and library reads both call RefreshAccountAsync, which sets AccountName. The
 * result of the most recent library read's account refresh is kept in _detail for Info.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Dalsavan.Application.Accounts;
using Dalsavan.Application.Library;
using Dalsavan.Application.Providers;
using Dalsavan.Domain.Catalog;
using Dalsavan.Domain.Common;
using Dalsavan.Infrastructure.Processes;
using Dalsavan.Infrastructure.Providers.Amazon;

namespace Dalsavan.Infrastructure.Providers;

/// <summary>
/// A store driven through its command-line tool (legendary for Epic, nile for Amazon): the
/// install with progress read by DownloadProgressParser, pause and resume, launch, uninstall and
/// the sign-in steps. The account is learnt from the tool on each library read and sign-in.
/// </summary>
internal abstract partial class StoreToolProvider(IProcessRunner runner) : GameProviderBase, IProviderAccountConnector
{
    /// <summary>
    /// Ordinary commands get two minutes. The install only has an idle limit of five minutes with
    /// no output, so a long download that keeps printing is never cut off. Launch is watched for
    /// three seconds.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan InstallIdleTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan LaunchProbeTime = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Default options for Parse. Matching is case-insensitive; subclasses may pass their own
    /// options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The last account-refresh failure as shown to the user. It is cleared by the next successful
    /// refresh and shown through Info.
    /// </summary>
    private string? _detail;

    protected IProcessRunner Runner { get; } = runner;

    /// <summary>The signed-in account's name; null while not signed in.</summary>
    protected string? AccountName { get; set; }

    public abstract string ProviderId { get; }
    protected abstract string StoreName { get; }
    protected abstract string AccentColor { get; }
    protected abstract string ToolName { get; }

    /// <summary>The tool's path or name; throws a ProviderSyncException when it is not there.</summary>
    protected abstract string Executable { get; }

    protected abstract IReadOnlyList<string> InstallArguments(string gameId, string? basePath);
    protected abstract IReadOnlyList<string> LaunchArguments(string gameId);
    protected abstract IReadOnlyList<string> UninstallArguments(string gameId);
    protected abstract IReadOnlyList<string> TerminalLoginArguments { get; }
    protected abstract Task RefreshAccountAsync(CancellationToken cancellationToken);

    /// <summary>The owned and installed games, read only while signed in.</summary>
    protected abstract Task<IReadOnlyList<ProviderGame>> ReadLibraryAsync(CancellationToken cancellationToken);

    public override ProviderInfo Info => new(
        ProviderId,
        StoreName,
        AccentColor,
        IsDemo: false,
        IsConnected: AccountName is not null,
        ProviderCapabilities.Library | ProviderCapabilities.Launch | ProviderCapabilities.Install
            | ProviderCapabilities.Uninstall | ProviderCapabilities.ManageAccount,
        AccountName,
        _detail);

    /// <summary>Empty while not signed in; a tool that is missing or fails throws.</summary>
    public override async Task<IReadOnlyList<ProviderGame>> GetLibraryAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await RefreshAccountAsync(cancellationToken);
            _detail = null;
        }
        catch (ProviderSyncException exception)
        {
            _detail = Describe(exception);
            throw new ProviderSyncException(_detail, exception);
        }

        return AccountName is null ? [] : await ReadLibraryAsync(cancellationToken);
    }

    public override Task<ProviderActionResult> InstallAsync(
        ProviderGame game,
        IProgress<ProviderTaskProgress>? progress = null,
        CancellationToken cancellationToken = default,
        string? installBasePath = null,
        InstallCancellationState? cancellationState = null)
        => WithToolAsync($"Não foi possível instalar {game.Title}.", async executable =>
        {
            // The tracker is both the line sink for the tool's output and the source of the final
            // byte counts and install path.
            var tracker = new InstallTracker(progress);
            progress?.Report(new ProviderTaskProgress("Preparando"));
            ProcessRunResult result;
            try
            {
                result = await Runner.RunStreamingAsync(
                    executable,
                    InstallArguments(game.ProviderGameId, installBasePath),
                    tracker,
                    cancellationToken,
                    idleTimeout: InstallIdleTimeout);
            }
            catch (OperationCanceledException) when (cancellationState?.PreservePartial != true && tracker.InstallPath is { } partial)
            {
                // Cancelled rather than paused: the partial download is dropped, so a later
                // install starts over.
                TryDelete(partial);
                throw;
            }

            if (!result.Success)
            {
                return new ProviderActionResult(false, $"Não foi possível instalar {game.Title}.", ErrorText(result), ProviderId: ProviderId);
            }

            // The final report uses the last byte counts seen, which may be null if the tool
            // printed none.
            progress?.Report(new ProviderTaskProgress("Concluído", 100, null, tracker.Downloaded, tracker.Total));
            return new ProviderActionResult(true, $"{game.Title} instalado.", InstallPath: tracker.InstallPath, ProviderId: ProviderId);
        });

    public override Task<ProviderActionResult> LaunchAsync(ProviderGame game, CancellationToken cancellationToken = default)
        => WithToolAsync($"Não foi possível iniciar {game.Title}.", async executable =>
        {
            var probe = await Runner.StartAndProbeAsync(executable, LaunchArguments(game.ProviderGameId), LaunchProbeTime, cancellationToken);
            // A launch counts as successful when the process started and is still running after
            // the probe window, or exited with code 0 inside it. Any other exit code fails, with
            // the trimmed output as detail.
            return probe.Started && (probe.IsRunning || probe.ExitCode == 0)
                ? new ProviderActionResult(true, $"{game.Title} iniciado.", ProviderId: ProviderId)
                : new ProviderActionResult(false, $"Não foi possível iniciar {game.Title}.", probe.Output.Trim(), ProviderId: ProviderId);
        });

    public override Task<ProviderActionResult> UninstallAsync(ProviderGame game, CancellationToken cancellationToken = default)
        => WithToolAsync($"Não foi possível desinstalar {game.Title}.", async executable =>
        {
            var result = await Runner.RunAsync(executable, UninstallArguments(game.ProviderGameId), CommandTimeout, cancellationToken);
            return result.Success
                ? new ProviderActionResult(true, $"{game.Title} desinstalado.", ProviderId: ProviderId)
                : new ProviderActionResult(false, $"Não foi possível desinstalar {game.Title}.", ErrorText(result), ProviderId: ProviderId);
        });

    public abstract Task<ProviderLoginStartResult> BeginConnectAsync(
        IProgress<ProviderTaskProgress>? progress = null,
        CancellationToken cancellationToken = default);

    public abstract Task<ProviderActionResult> CompleteConnectAsync(
        string authorizationCode,
        IProgress<ProviderTaskProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Success here only means a terminal was opened. Whether sign-in worked shows up on the next
    /// library read.
    /// </summary>
    public Task<ProviderActionResult> ConnectInTerminalAsync(CancellationToken cancellationToken = default)
        => WithToolAsync($"Não foi possível entrar na {StoreName}.", async executable =>
            await Runner.StartInTerminalAsync(executable, TerminalLoginArguments, cancellationToken)
                ? new ProviderActionResult(true, $"Conclua o login na {StoreName} no terminal aberto.", ProviderId: ProviderId)
                : new ProviderActionResult(false, "Nenhum terminal encontrado para o login.", ProviderId: ProviderId));

    /// <summary>Runs an action with the tool's path; a missing tool becomes a failed result.</summary>
    private async Task<ProviderActionResult> WithToolAsync(string failure, Func<string, Task<ProviderActionResult>> action)
    {
        string executable;
        try
        {
            // Executable is read once here, so any file check behind it runs once per action.
            // Exceptions thrown by the action itself are not caught.
            executable = Executable;
        }
        catch (ProviderSyncException exception)
        {
            return new ProviderActionResult(false, failure, Describe(exception), ProviderId: ProviderId);
        }

        return await action(executable);
    }

    /// <summary>
    /// Hands the code to the tool, then reads the account it signed in to.
    /// </summary>
    protected async Task<ProviderActionResult> SignInAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        try
        {
            // The tool's output is ignored. Success is judged only by whether the refresh then
            // finds an account name.
            await RunToolAsync(arguments, cancellationToken);
            await RefreshAccountAsync(cancellationToken);
            return AccountName is null
                ? new ProviderActionResult(false, $"Não foi possível entrar na {StoreName}.", ProviderId: ProviderId)
                : new ProviderActionResult(true, $"Conectado à {StoreName} como {AccountName}.", ProviderId: ProviderId);
        }
        catch (ProviderSyncException exception)
        {
            return new ProviderActionResult(false, $"Não foi possível entrar na {StoreName}.", Describe(exception), ProviderId: ProviderId);
        }
    }

    /// <summary>Runs one tool command; a failure or timeout throws with the last line the tool wrote (its error output last).</summary>
    protected async Task<string> RunToolAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        // Executable is read again here, and a ProviderSyncException from it reaches the caller
        // unchanged. Only standard output is returned.
        var result = await Runner.RunAsync(Executable, arguments, CommandTimeout, cancellationToken);
        return result.Success ? result.StandardOutput : throw new ProviderSyncException(ErrorText(result));
    }

    /// <summary>
    /// Malformed JSON throws JsonException, not ProviderSyncException, so GetLibraryAsync does not
    /// record it in _detail.
    /// </summary>
    protected static T? Parse<T>(string json, JsonSerializerOptions? options = null)
        => JsonSerializer.Deserialize<T>(json, options ?? Json);

    /// <summary>
    /// The code out of what the user pasted: the code itself, the JSON page that shows it, or the
    /// link the sign-in ended on.
    /// </summary>
    protected static string ExtractCode(string pasted)
    {
        // The capture stops at a quote, ampersand or whitespace and is then URL-decoded. For
        // example, "authorizationCode": "abc123" gives abc123, and a link ending ?code=ab%2Fc
        // gives ab/c. When nothing matches, the trimmed text itself is taken as the code.
        var text = pasted.Trim();
        var match = CodeRegex().Match(text);
        return match.Success ? Uri.UnescapeDataString(match.Groups[1].Value) : text;
    }

    protected string Describe(ProviderSyncException exception)
        => exception is NileNotInstalledException
            ? $"{ToolName} não encontrado. Instale-o ou informe NILE_PATH."
            : exception.Message;

    private string ErrorText(ProcessRunResult result)
    {
        if (result.TimedOut)
        {
            return $"{ToolName} não respondeu a tempo.";
        }

        // Standard error is placed after standard output, so its last non-empty line wins. For
        // example, output "Loading" with error "Error: not found" gives "Error: not found". With
        // no output at all, the exit code is reported instead.
        var lines = (result.StandardOutput + "\n" + result.StandardError)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines.LastOrDefault() ?? $"{ToolName} terminou com o código {result.ExitCode}.";
    }

    private static void TryDelete(string directory)
    {
        try
        {
            // Only IO and access errors are ignored, so a failed cleanup never hides the
            // cancellation being re-thrown.
            Directory.Delete(directory, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    [GeneratedRegex(@"(?:""authorizationCode""\s*:\s*""|[?&](?:code|openid\.oa2\.authorization_code)=)([^""&\s]+)")]
    private static partial Regex CodeRegex();

    /// <summary>
    /// Matches lines such as "Install path: /games/Foo" and captures everything after the colon and
    /// spaces.
    /// </summary>
    [GeneratedRegex(@"Install path:\s*(.+)$")]
    private static partial Regex InstallPathRegex();

    /// <summary>
    /// Gathers what the install's output lines say (each line gives only some of the values) and
    /// reports the sum as ProviderTaskProgress.
    /// </summary>
    private sealed class InstallTracker(IProgress<ProviderTaskProgress>? progress) : IProgress<string>
    {
        private double? _percent;
        private double? _speed;

        public string? InstallPath { get; private set; }
        public long? Downloaded { get; private set; }
        public long? Total { get; private set; }

        public void Report(string line)
        {
            // The lock makes merging one line atomic if Report is called from more than one
            // thread, so a progress report never mixes half-updated fields.
            lock (this)
            {
                Read(line);
            }
        }

        private void Read(string line)
        {
            // A path line only records the folder and sends no progress report.
            if (InstallPathRegex().Match(line) is { Success: true } path)
            {
                InstallPath = path.Groups[1].Value.Trim();
                return;
            }

            if (DownloadProgressParser.TryParse(line) is not { } info)
            {
                return;
            }

            // Each value keeps its previous reading when the new line lacks it. For example, a
            // line with 40% followed by a line with only a speed still reports 40% along with that
            // speed.
            _percent = info.Percent ?? _percent;
            Downloaded = info.DownloadedBytes ?? Downloaded;
            Total = info.TotalBytes ?? Total;
            _speed = info.BytesPerSecond ?? _speed;
            progress?.Report(new ProviderTaskProgress("Baixando", _percent, null, Downloaded, Total, _speed));
        }
    }
}
