/*
 * Builds a diagnostics zip for troubleshooting and can upload it to the backend. ExportAsync
 * writes a report, system info, provider state and a readme into a uniquely named staging folder
 * under the diagnostics directory, optionally adds the tails of recent log files, zips the folder
 * and then deletes it. Every generated text passes through Sanitize, which replaces user-profile
 * paths, bearer tokens and secret-looking JSON fields before anything is written. SendAsync runs a
 * full export first and then uploads the zip bytes together with the app version and platform.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Dalsavan.Application.Backend;
using Dalsavan.Application.Providers;
using Dalsavan.Infrastructure.Platform;

namespace Dalsavan.Desktop.Services;

public sealed class DiagnosticService
{
    /// <summary>
    /// Total log budget for one export, shared across all copied log files.
    /// </summary>
    private const int MaxLogBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Cap per log file; only the last part of a larger file is kept.
    /// </summary>
    private const int MaxLogFileBytes = 512 * 1024;

    /// <summary>
    /// Matches "Bearer" followed by a token made of URL-safe and base64 characters plus optional
    /// padding, so the whole token is replaced.
    /// </summary>
    private static readonly Regex BearerRegex = new(
        @"Bearer\s+[A-Za-z0-9\-._~+/]+=*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches a whole JSON "name": "value" pair whose name is one of the listed secret keys; both
    /// name and value are replaced, so the redacted output no longer shows which key it was.
    /// </summary>
    private static readonly Regex SecretJsonRegex = new(
        @"""(?:deviceToken|access_token|refresh_token|api[_-]?key|client[_-]?secret|token|password)""\s*:\s*""[^""]*""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches a drive-letter Users folder plus the next path segment (the profile name), stopping
    /// at a backslash, whitespace or a quote.
    /// </summary>
    private static readonly Regex UserPathRegex = new(
        @"[A-Za-z]:\\Users\\[^\\\s""']+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly IGameProviderRegistry _providers;
    private readonly IBackendAccountService _backend;

    public DiagnosticService(IGameProviderRegistry providers, IBackendAccountService backend)
    {
        _providers = providers;
        _backend = backend;
    }

    /// <summary>
    /// Returns the zip path, a user-facing message and the zip size; the zip stays in the
    /// diagnostics folder after the method returns.
    /// </summary>
    public async Task<DiagnosticsExport> ExportAsync(
        string description,
        bool includeLogs,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(AppDataPaths.Diagnostics);
        // The timestamp has second resolution, so two exports in the same second target the same
        // zip name; the delete below lets the later one replace the earlier.
        var timestamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss");
        // A fresh GUID keeps concurrent exports from sharing a staging folder.
        var staging = Path.Combine(AppDataPaths.Diagnostics, $"staging-{Guid.NewGuid():N}");
        var zipPath = Path.Combine(AppDataPaths.Diagnostics, $"dalsavan-diagnostics-{timestamp}.zip");
        Directory.CreateDirectory(staging);

        try
        {
            await File.WriteAllTextAsync(Path.Combine(staging, "report.txt"), BuildReport(description), Encoding.UTF8, cancellationToken);
            await File.WriteAllTextAsync(Path.Combine(staging, "system.txt"), BuildSystemInfo(), Encoding.UTF8, cancellationToken);
            await File.WriteAllTextAsync(Path.Combine(staging, "providers.txt"), BuildProviderInfo(), Encoding.UTF8, cancellationToken);
            await File.WriteAllTextAsync(Path.Combine(staging, "README.txt"), BuildReadme(), Encoding.UTF8, cancellationToken);

            if (includeLogs)
            {
                await CopyLogsAsync(staging, cancellationToken);
            }

            // ZipFile.CreateFromDirectory throws if the destination already exists, so a
            // same-second earlier zip is removed first.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            // includeBaseDirectory false puts report.txt and logs/ at the zip root instead of
            // under the staging folder name.
            ZipFile.CreateFromDirectory(staging, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
            var size = new FileInfo(zipPath).Length;
            return new DiagnosticsExport(
                zipPath,
                $"Diagnóstico salvo: {Path.GetFileName(zipPath)} ({FormatBytes(size)})",
                size);
        }
        finally
        {
            // Cleanup runs whether zipping succeeded or threw; a failure here is swallowed so it
            // cannot hide the export result or the original exception.
            try
            {
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, recursive: true);
                }
            }
            catch
            {
                // Best effort cleanup; the export result is already available.
            }
        }
    }

    /// <summary>
    /// The zip is created locally first and then read fully into memory for upload, so it remains
    /// on disk even if sending fails.
    /// </summary>
    public async Task<DiagnosticsSendResult> SendAsync(
        string description,
        bool includeLogs,
        CancellationToken cancellationToken = default)
    {
        var export = await ExportAsync(description, includeLogs, cancellationToken);
        var bytes = await File.ReadAllBytesAsync(export.ZipPath, cancellationToken);
        var receipt = await _backend.SendDiagnosticsAsync(
            description.Trim(),
            GetAppVersion(),
            GetPlatform(),
            Path.GetFileName(export.ZipPath),
            bytes,
            cancellationToken);

        return new DiagnosticsSendResult(export, receipt.Id);
    }

    /// <summary>
    /// A blank or whitespace-only description is replaced by a fixed placeholder; the user's text
    /// is sanitized too, since it may contain pasted paths or tokens.
    /// </summary>
    private static string BuildReport(string description)
    {
        var desc = string.IsNullOrWhiteSpace(description)
            ? "Sem descrição fornecida."
            : description.Trim();

        var content =
            $"Dalsavan — relatório de diagnóstico\r\n" +
            $"Gerado em: {DateTimeOffset.UtcNow:O}\r\n\r\n" +
            $"Descrição do usuário:\r\n{desc}";

        return Sanitize(content);
    }

    private static string BuildSystemInfo()
    {
        // Splitting on '+' drops build metadata, e.g. "1.4.0+abc123" becomes "1.4.0"; without an
        // informational version it falls back to the three-part assembly version.
        var appVersion = Assembly.GetEntryAssembly()
            ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            ?.Split('+')[0]
            ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3)
            ?? "unknown";

        var process = Process.GetCurrentProcess();
        var builder = new StringBuilder()
            .AppendLine($"Dalsavan: {appVersion}")
            .AppendLine($"OS: {Environment.OSVersion}")
            .AppendLine($"Runtime: {RuntimeInformation.FrameworkDescription}")
            .AppendLine($"Architecture: {RuntimeInformation.ProcessArchitecture}")
            .AppendLine($"64-bit process: {Environment.Is64BitProcess}")
            .AppendLine($"Processor count: {Environment.ProcessorCount}")
            .AppendLine($"Culture: {System.Globalization.CultureInfo.CurrentCulture.Name}")
            .AppendLine($"UI culture: {System.Globalization.CultureInfo.CurrentUICulture.Name}")
            .AppendLine($"Process started: {process.StartTime.ToUniversalTime():O}")
            .AppendLine($"Working set: {FormatBytes(process.WorkingSet64)}")
            .AppendLine($"Data root: {AppDataPaths.Root}")
            .AppendLine($"Tools: legendary={File.Exists(AppDataPaths.LegendaryExecutable)}, gogdl={File.Exists(AppDataPaths.GogdlExecutable)}, nile={File.Exists(AppDataPaths.NileExecutable)}")
            .AppendLine("Legacy tool versions:");

        AppendToolVersion(builder, "legendary", AppDataPaths.LegendaryVersionFile);
        AppendToolVersion(builder, "gogdl", AppDataPaths.GogdlVersionFile);
        AppendToolVersion(builder, "nile", AppDataPaths.NileVersionFile);

        return Sanitize(builder.ToString());
    }

    /// <summary>
    /// Reads a tool's version JSON, preferring "version", then "tag", then a "desconhecida"
    /// placeholder. Any failure, including unreadable files, invalid JSON or a root that is not an
    /// object, becomes a single "metadata ilegível" line instead of aborting the report.
    /// </summary>
    private static void AppendToolVersion(StringBuilder builder, string name, string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                builder.AppendLine($"  {name}: não instalado");
                return;
            }

            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            var version = root.TryGetProperty("version", out var versionElement)
                ? versionElement.ToString()
                : root.TryGetProperty("tag", out var tagElement) ? tagElement.ToString() : "desconhecida";

            builder.AppendLine($"  {name}: {version}");
        }
        catch
        {
            builder.AppendLine($"  {name}: metadata ilegível");
        }
    }

    /// <summary>
    /// Writes one block per registered provider; Detail is free text and may hold paths, which is
    /// why the block is sanitized.
    /// </summary>
    private string BuildProviderInfo()
    {
        var builder = new StringBuilder();

        foreach (var provider in _providers.Providers)
        {
            var info = provider.Info;
            builder.AppendLine($"Provider: {info.Id} ({info.Name})");
            builder.AppendLine($"  connected: {info.IsConnected}");
            builder.AppendLine($"  account linked: {info.IsAccountLinked}");
            builder.AppendLine($"  capabilities: {info.Capabilities}");
            builder.AppendLine($"  detail: {info.Detail ?? "—"}");
        }

        return Sanitize(builder.ToString());
    }

    /// <summary>
    /// The logs folder is created in staging even when there are no logs, so the zip always
    /// contains it. At most the eight most recently written .log files are considered, newest
    /// first, so recent logs take the budget before older ones.
    /// </summary>
    private static async Task CopyLogsAsync(string staging, CancellationToken cancellationToken)
    {
        var logStaging = Path.Combine(staging, "logs");
        Directory.CreateDirectory(logStaging);

        if (!Directory.Exists(AppDataPaths.Logs))
        {
            return;
        }

        long remaining = MaxLogBytes;
        var logFiles = Directory.EnumerateFiles(AppDataPaths.Logs, "*.log", SearchOption.TopDirectoryOnly)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Take(8)
            .ToArray();

        foreach (var logFile in logFiles)
        {
            if (remaining <= 0) break;

            try
            {
                var bytes = await File.ReadAllBytesAsync(logFile, cancellationToken);
                // Takes the smallest of file size, remaining budget and per-file cap; e.g. a 600
                // KB file with the full 2 MB left yields 512 KB.
                var take = (int)Math.Min(bytes.Length, Math.Min(remaining, MaxLogFileBytes));
                if (take <= 0) continue;

                // The slice is taken from the end of the file, so the newest entries survive
                // truncation.
                var slice = Encoding.UTF8.GetString(bytes, Math.Max(0, bytes.Length - take), take);
                var sanitized = Sanitize(slice);
                var destination = Path.Combine(logStaging, Path.GetFileName(logFile));
                await File.WriteAllTextAsync(destination, sanitized, Encoding.UTF8, cancellationToken);
                // Each file is charged at most its slice size against the shared budget, which
                // ends the loop once it reaches zero.
                remaining -= Math.Min(take, sanitized.Length);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // Skip inaccessible log files; the main diagnostics remain available.
            }
        }
    }

    private static string BuildReadme()
    {
        return
            "Este pacote foi gerado manualmente pelo Dalsavan para ajudar a\r\n" +
            "diagnosticar um problema.\r\n\r\n" +
            "Conteúdo:\r\n" +
            "- report.txt: descrição fornecida pelo usuário;\r\n" +
            "- system.txt: versão, sistema, runtime e ferramentas;\r\n" +
            "- providers.txt: estado das integrações;\r\n" +
            "- logs/: logs recentes da aplicação, quando incluídos.\r\n\r\n" +
            "Não são incluídos tokens, chaves de API, banco de dados, cache de\r\n" +
            "biblioteca ou arquivos de autenticação. Caminhos do perfil do usuário\r\n" +
            "são substituídos por marcadores.";
    }

    /// <summary>
    /// Profile paths are replaced first, then bearer tokens, then JSON secrets; null or empty input
    /// is returned unchanged.
    /// </summary>
    private static string Sanitize(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        var sanitized = UserPathRegex.Replace(value, "%USERPROFILE%");
        sanitized = BearerRegex.Replace(sanitized, "Bearer [REDACTED]");
        sanitized = SecretJsonRegex.Replace(sanitized, "\"[REDACTED]\": \"[REDACTED]\"");
        return sanitized;
    }

    /// <summary>
    /// Same version resolution as in BuildSystemInfo; this value is sent with the upload.
    /// </summary>
    private static string GetAppVersion()
    {
        return Assembly.GetEntryAssembly()
                   ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                   ?.InformationalVersion
                   ?.Split('+')[0]
               ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3)
               ?? "unknown";
    }

    private static string GetPlatform()
    {
        return $"{RuntimeInformation.OSDescription} / {RuntimeInformation.ProcessArchitecture}";
    }

    /// <summary>
    /// Divides by 1024 until under 1024 or GB is reached, e.g. 1536 gives "1.5 KB"; below 1024 the
    /// raw count is printed as bytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double size = Math.Max(0, bytes);
        var index = 0;
        while (size >= 1024 && index < units.Length - 1)
        {
            size /= 1024;
            index++;
        }

        return index == 0 ? $"{bytes} B" : $"{size:0.#} {units[index]}";
    }
}
