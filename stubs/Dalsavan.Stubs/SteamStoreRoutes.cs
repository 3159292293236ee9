namespace Dalsavan.Stubs;

internal static class SteamStoreRoutes
{
    public static void Map(WebApplication app, StubData data)
    {
    }
}
