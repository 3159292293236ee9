/*
 * Holds pricing-region settings and a sorted list of selectable countries built once from the
 * cultures known to .NET.
 */
using System.Globalization;

namespace Dalsavan.Application.Pricing;
public sealed record RegionSettings(
string GlobalRegion,
IReadOnlyDictionary<string, string> StoreRegions)
{
/// <summary>
/// A store override applies only when present and not blank; a store mapped to " " falls back to
/// GlobalRegion.
/// </summary>
public string Resolve(string storeId)
=> StoreRegions.TryGetValue(storeId, out string? region)
&& !string.IsNullOrWhiteSpace(region)
? region
: GlobalRegion;
}
public sealed record PromotionProgress(
int Processed,
int Total,
string Message);
public sealed record RegionOption(string Code, string Name)
{
public override string ToString() => Name + " (" + Code + ")";
}
public static class RegionCatalog
{
/// <summary>
/// Built once, when the type is first used.
/// </summary>
public static IReadOnlyList<RegionOption> All { get; } = Build();
public static RegionOption? Find(string code) =>
All.FirstOrDefault(region =>
string.Equals(
region.Code, code,
StringComparison.OrdinalIgnoreCase));
private static IReadOnlyList<RegionOption> Build()
{
var regions = new List<RegionOption>();
// Several cultures share one region, so only the first culture seen per two-letter code is kept.
foreach (var culture in CultureInfo.GetCultures(
CultureTypes.SpecificCultures))
{
// Cultures whose names RegionInfo rejects are skipped.
try
{
var info = new RegionInfo(culture.Name);
string code = info.TwoLetterISORegionName;
if (string.IsNullOrWhiteSpace(code)
|| regions.Any(existing =>
string.Equals(
existing.Code, code,
StringComparison.OrdinalIgnoreCase)))
{
continue;
}
regions.Add(new RegionOption(code, info.EnglishName));
}
catch
{
}
}
// Sorted by English name with the current culture's case-insensitive ordering.
return regions
.OrderBy(region => region.Name,
StringComparer.CurrentCultureIgnoreCase)
.ToArray();
}
}
