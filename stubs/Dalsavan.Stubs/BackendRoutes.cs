namespace Dalsavan.Stubs;

internal static class BackendRoutes
{
    public static void Map(WebApplication app, StubData data)
    {
    }
}
