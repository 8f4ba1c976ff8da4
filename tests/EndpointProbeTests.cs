using System.Net;
using System.Net.Sockets;

public class EndpointProbeTests
{
    [Fact]
    public void ProbeEndpoint_NamesTheConnectStageWhenNothingListens()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string previous = AppConfig.primaryText;
        AppConfig.primaryText = "http://127.0.0.1:" + port + "/";
        try
        {
            ProgressRecord record = EndpointProbe.ProbeEndpoint();

            Assert.False(record.GetResponded());
            Assert.Equal("127.0.0.1", record.GetHost());
            Assert.Equal(string.IsNullOrEmpty(record.GetProxy()) ? ConnectionStatus.FirewallOrAntivirusBlocked : ConnectionStatus.ProxyEnabled, record.GetState());
        }
        finally
        {
            AppConfig.primaryText = previous;
        }
    }
}
