namespace Dalsavan.Desktop.Services;

// Registered by App; nothing calls it yet, so it has no members.
public interface IAutostartService
{
}

public sealed class AutostartService : IAutostartService
{
}
