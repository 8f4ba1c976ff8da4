/*
 * JSON shape pairing a seen flag with an optional note text.
 */
using System.Text.Json.Serialization;

public sealed class NoteState
{
    [JsonPropertyName("Seen")]
    public bool Seen { get; set; }

    [JsonPropertyName("Note")]
    public string? Note { get; set; }
}
