/// <summary>
/// The outcome of one connection probe: whether a response came, the failing stage's state, a
/// title and a detail label for the user, the host probed (note) and the system proxy (path).
/// </summary>
public sealed class ProgressRecord
{
    private bool flag;
    private ConnectionStatus state;
    private string title;
    private string note;
    private string path;
    private string label;

    public bool GetFlag() => flag;

    public void SetFlag(bool value) => flag = value;

    public ConnectionStatus GetState() => state;

    public void SetState(ConnectionStatus value) => state = value;

    public string GetTitle() => title;

    public void SetTitle(string value) => title = value;

    public string GetNote() => note;

    public void SetNote(string value) => note = value;

    public string GetPath() => path;

    public void SetPath(string value) => path = value;

    public string GetLabel() => label;

    public void SetLabel(string value) => label = value;
}
