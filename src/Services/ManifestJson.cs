namespace OBSALIX.Launcher.Services;

/// <summary>
/// Shared JSON configuration - both the launcher (state.json, updater cache) and
/// tools/ManifestBuilder use it. camelCase like in the spec examples (schema, sha256, builtUtc...).
/// </summary>
public static class ManifestJson
{
    public static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };
}
