using System.IO;
using System.Net;
using PririRel.Properties;

/// <summary>Activation against a local licence server that refuses: nothing is stored.</summary>
public class ActivationTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "activation-" + Guid.NewGuid().ToString("N"));
    private readonly string previousRoot = Settings.Default.StoreRoot;
    private readonly HttpListener listener = new HttpListener();
    private readonly string endpoint = "http://127.0.0.1:18391/";

    public ActivationTests()
    {
        Settings.Default.StoreRoot = root;
        listener.Prefixes.Add(endpoint);
        listener.Start();
        listener.BeginGetContext(Refuse, null);
    }

    private void Refuse(IAsyncResult result)
    {
        try
        {
            HttpListenerContext context = listener.EndGetContext(result);
            context.Response.StatusCode = 403;
            context.Response.Close();
            listener.BeginGetContext(Refuse, null);
        }
        catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        listener.Close();
        Settings.Default.StoreRoot = previousRoot;
        if (Directory.Exists(root))
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void SubmitAsync_RefusedReturnsItsMessageAndStoresNothing()
    {
        var submitter = new CloudRecordSubmitter(new CourseStoreRepository(), new LoggerSink("activation"));

        OperationResult result = submitter.SubmitAsync(endpoint, "licence-key", SystemReport.GetHostKey()).GetAwaiter().GetResult();

        Assert.False(result.IsSuccess);
        Assert.False(string.IsNullOrEmpty(result.Message));
        Assert.Empty(CourseTokenStore.EnumerateLicenses());
        Assert.Throws<ArgumentNullException>(() => submitter.SubmitAsync(endpoint, " ", "client").GetAwaiter().GetResult());
    }
}
