/*
 * Turns release manifest JSON into a version and a map from runtime identifier to downloadable
 * artifact, then looks up one artifact by identifier. Parse returns null instead of throwing for
 * blank text, malformed JSON, or a result lacking a version or artifacts map.
 */
using System.Text.Json.Serialization;

namespace Talvetro.Services;

/// <summary>
/// Parsed release manifest.json: per-RID artifact URLs + hashes + signatures.
/// </summary>
public sealed record UpdateManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("artifacts")] IReadOnlyDictionary<string, UpdateArtifact> Artifacts)
{
    /// <summary>
    /// Case-insensitive matching also binds keys such as "Version" or "URL".
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts =
        new() { PropertyNameCaseInsensitive = true };

    public static UpdateManifest? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            var result = System.Text.Json.JsonSerializer.Deserialize<UpdateManifest>(json, JsonOpts);
            return result is not null && !string.IsNullOrWhiteSpace(result.Version) && result.Artifacts is not null
                ? result
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON is reported the same way as a missing manifest.
            return null;
        }
    }

    public UpdateArtifact? ArtifactFor(string rid)
    {
        // An identifier absent from the map yields null instead of an exception.
        return Artifacts.TryGetValue(rid, out var artifact) ? artifact : null;
    }
}

/// <summary>
/// One manifest artifact: download URL, expected hash, detached minisig URL
/// and optional size.
/// </summary>
public sealed record UpdateArtifact(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("minisig")] string? Minisig,
    [property: JsonPropertyName("size")] long? Size = null);
