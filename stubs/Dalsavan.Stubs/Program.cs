// Stand-in for the outside hosts Dalsavan talks to and that cannot be had here: the companion
// backend (routes under /), GOG (/gog/<host>/…), the Steam store (/steam-store/…) and
// HowLongToBeat (/hltb/…). Its starting data is data.json beside it; what calls change is kept in
// memory and in its data folder (--data-dir, default: a "stub-data" folder in the temp folder).
using Dalsavan.Stubs;

var app = StubServer.Build(args);
app.Run();

namespace Dalsavan.Stubs
{
    public static class StubServer
    {
        /// <summary>
        /// Builds the server; pass --urls http://127.0.0.1:PORT to choose where it listens
        /// (default http://localhost:5080) and --data-dir DIR for its state folder.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
            {
                builder.WebHost.UseUrls("http://localhost:5080");
            }

            var app = builder.Build();
            var dataDir = builder.Configuration["data-dir"]
                ?? Path.Combine(Path.GetTempPath(), "stub-data");
            Directory.CreateDirectory(dataDir);
            var data = StubData.Load(Path.Combine(AppContext.BaseDirectory, "data.json"), dataDir);

            BackendRoutes.Map(app, data);
            GogRoutes.Map(app, data);
            SteamStoreRoutes.Map(app, data);
            HltbRoutes.Map(app, data);
            return app;
        }
    }
}
