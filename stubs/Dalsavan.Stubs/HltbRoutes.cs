namespace Dalsavan.Stubs;

internal static class HltbRoutes
{
    public static void Map(WebApplication app, StubData data)
    {
    }
}
