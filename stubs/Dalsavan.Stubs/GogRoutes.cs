namespace Dalsavan.Stubs;

internal static class GogRoutes
{
    public static void Map(WebApplication app, StubData data)
    {
    }
}
