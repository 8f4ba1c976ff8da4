/// <summary>
/// The outcome of one connection probe: whether a response came, the failing stage's state, a
/// title and a detail label for the user, the host probed and the system proxy.
/// </summary>
public sealed class ProgressRecord
{
    private bool responded;
    private ConnectionStatus state;
    private string title;
    private string host;
    private string proxy;
    private string detail;

    public bool GetResponded() => responded;

    public void SetResponded(bool value) => responded = value;

    public ConnectionStatus GetState() => state;

    public void SetState(ConnectionStatus value) => state = value;

    public string GetTitle() => title;

    public void SetTitle(string value) => title = value;

    public string GetHost() => host;

    public void SetHost(string value) => host = value;

    public string GetProxy() => proxy;

    public void SetProxy(string value) => proxy = value;

    public string GetDetail() => detail;

    public void SetDetail(string value) => detail = value;
}
