using System.Text.Json.Nodes;

namespace Dalsavan.Stubs;

/// <summary>
/// The starting data (data.json) and the folder where calls keep what they change.
/// </summary>
public sealed class StubData(JsonObject seed, string dataDir)
{
    public JsonObject Seed { get; } = seed;

    public string DataDir { get; } = dataDir;

    public object Gate { get; } = new();

    public static StubData Load(string path, string dataDir) =>
        new(JsonNode.Parse(File.ReadAllText(path))!.AsObject(), dataDir);
}
