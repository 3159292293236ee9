namespace Dalsavan.Desktop.Services;

// Registered by App; no job calls it yet, so it has no members.
public interface IAutostartService
{
}

public sealed class AutostartService : IAutostartService
{
}
