/*
 * Holds a JSON license reply, mapping snake_case names such as license_id and course_key_hex onto
 * properties through System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

internal sealed class LicenseResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("license_id")]
    public int LicenseId { get; set; }

    [JsonPropertyName("course_id")]
    public int CourseId { get; set; }

    [JsonPropertyName("course_slug")]
    public string CourseSlug { get; set; }

    [JsonPropertyName("token")]
    public string Token { get; set; }

    [JsonPropertyName("course_key_hex")]
    public string CourseKeyHex { get; set; }
}
