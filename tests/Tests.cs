using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using MinoTia.Security.Authorization.DataUtil;
using Xunit;

public class User
{
    public int Id { get; set; }
}

[ServiceContract]
public interface IConnectionService
{
    [OperationContract]
    string Connect();
}

public class ConnectionService : IConnectionService
{
    public string Connect()
    {
        try { return new DB<User>().ConnectionString; }
        catch (ApplicationException e) { return e.Message; }
    }
}

public static class Free
{
    public static int Port()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}

public class Tests
{
    [Fact]
    public void DefaultConstructorReadsTheServiceConfiguration()
    {
        string address = "http://127.0.0.1:" + Free.Port() + "/ConnectionService";
        string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConnectionService.config");
        ServiceHost host = new ServiceHost(typeof(ConnectionService));
        host.AddServiceEndpoint(typeof(IConnectionService), new BasicHttpBinding(), address);
        host.Open();
        try
        {
            IConnectionService client = new ChannelFactory<IConnectionService>(new BasicHttpBinding(), address).CreateChannel();
            File.WriteAllText(config, "<configuration><connectionStrings><add name='Authorization' connectionString='Server=auth' /></connectionStrings></configuration>");
            Assert.Equal("Server=auth", client.Connect());
            File.WriteAllText(config, "<configuration />");
            Assert.Equal("Connection string 'Authorization' not found in '" + config + "' for endpoint '" + address + "'", client.Connect());
            File.Delete(config);
            Assert.Equal("Configuration not found for endpoint " + address, client.Connect());
        }
        finally
        {
            host.Close();
        }
    }
}
