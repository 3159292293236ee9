/*
 * Holds a single settable PreservePartial flag with no behavior of its own.
 */
namespace Dalsavan.Application.Library;

public sealed class InstallCancellationState
{
    public bool PreservePartial { get; set; }
}
