/*
 * Holds the five string fields of an encrypted payload, each bound to a short JSON property name
 * for System.Text.Json.
 */
using System.Text.Json.Serialization;

public sealed class EncryptedEnvelope
{
    [JsonPropertyName("algo")]
    public string? Algorithm { get; set; }

    [JsonPropertyName("nonce")]
    public string? Nonce { get; set; }

    [JsonPropertyName("aad")]
    public string? AdditionalData { get; set; }

    [JsonPropertyName("enc")]
    public string? Cipher { get; set; }

    [JsonPropertyName("sig")]
    public string? Signature { get; set; }
}
