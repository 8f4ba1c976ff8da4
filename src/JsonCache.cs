using System.Collections.Generic;
using System.IO;
using System.Text.Json;

/// <summary>The seen marks and notes of a course's lessons by lesson index, kept in one JSON file.</summary>
public sealed class JsonCache
{
    private readonly string path;
    private readonly Dictionary<string, NoteState> states;

    public JsonCache(string path)
    {
        this.path = path;
        try
        {
            states = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, NoteState>>(File.ReadAllText(path)) : null;
        }
        catch
        {
            states = null;
        }
        states ??= new Dictionary<string, NoteState>();
    }

    public NoteState Get(int index)
    {
        return states.TryGetValue(index.ToString(), out NoteState state) ? state : null;
    }

    public void Set(int index, NoteState state)
    {
        states[index.ToString()] = state;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, JsonSerializer.Serialize(states));
    }
}
