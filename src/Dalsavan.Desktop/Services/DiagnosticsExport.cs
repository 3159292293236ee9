/*
 * Immutable record holding a zip path, a summary string and a size in bytes, compared by value.
 */
namespace Dalsavan.Desktop.Services;

public sealed record DiagnosticsExport(string ZipPath, string Summary, long SizeBytes);
