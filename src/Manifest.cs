using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Serialized with System.Text.Json; the JSON names come from the attributes, not the property
/// names, so renaming a property leaves the wire format unchanged.
/// </summary>
public sealed class Manifest
{
    private int version;
    private Post course;
    private string generatedUtc;
    private List<TrackInfo> files;

    [JsonPropertyName("v")]
    public int Version
    {
        get
        {
            return version;
        }
        set
        {
            version = value;
        }
    }

    [JsonPropertyName("course")]
    public Post Course
    {
        get
        {
            return course;
        }
        set
        {
            course = value;
        }
    }

    [JsonPropertyName("generatedUtc")]
    public string GeneratedUtc
    {
        get
        {
            return generatedUtc;
        }
        set
        {
            generatedUtc = value;
        }
    }

    /// <summary>
    /// Stays null when the "files" key is missing from the JSON; callers must handle a null list as
    /// well as an empty one.
    /// </summary>
    [JsonPropertyName("files")]
    public List<TrackInfo> Files
    {
        get
        {
            return files;
        }
        set
        {
            files = value;
        }
    }
}
