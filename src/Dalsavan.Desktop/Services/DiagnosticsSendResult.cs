/*
 * Immutable record pairing a DiagnosticsExport with a Guid report identifier, compared by value.
 */
namespace Dalsavan.Desktop.Services;

public sealed record DiagnosticsSendResult(DiagnosticsExport Export, Guid ReportId);
