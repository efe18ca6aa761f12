/*
 * Shared serializer settings: Read matches property names ignoring case, while Canonical writes
 * compact camelCase JSON that keeps every property, nulls included.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace ObdaVik.Launcher;
internal static class JsonOptions
{
    public static readonly JsonSerializerOptions Read = new() { PropertyNameCaseInsensitive = true };
    public static readonly JsonSerializerOptions Canonical = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.Never, WriteIndented = false };
}
