/*
 * Snapshot of library loading progress: completed count, total, stage label and indeterminate
 * flag.
 */
namespace Dalsavan.Application.Library;

public sealed record LibraryLoadProgress(
    int Completed,
    int Total,
    string Stage,
    bool IsIndeterminate = false);
