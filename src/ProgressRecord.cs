/// <summary>
/// The outcome of one connection probe: whether a response came, the failing stage's state, a
/// title and a detail label for the user, the host probed (note) and the system proxy (path).
/// </summary>
public sealed class ProgressRecord
{
    private bool responded;
    private ConnectionStatus state;
    private string title;
    private string host;
    private string proxy;
    private string detail;

    public bool GetFlag() => responded;

    public void SetFlag(bool value) => responded = value;

    public ConnectionStatus GetState() => state;

    public void SetState(ConnectionStatus value) => state = value;

    public string GetTitle() => title;

    public void SetTitle(string value) => title = value;

    public string GetNote() => host;

    public void SetNote(string value) => host = value;

    public string GetPath() => proxy;

    public void SetPath(string value) => proxy = value;

    public string GetLabel() => detail;

    public void SetLabel(string value) => detail = value;
}
