/*
 * JSON record of a track: name, SHA-256 text and an integer duration.
 */
using System.Text.Json.Serialization;

public sealed class TrackInfo
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [JsonPropertyName("duration")]
    public int Duration { get; set; }
}
