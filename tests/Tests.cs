using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using MinoTia.Security.Authorization.DataUtil;
using Xunit;

public class User
{
    public int Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// The "unset" defaults show which properties a read left unassigned.
    /// </summary>
    public string Email { get; set; } = "unset";
    public string Note { get; set; } = "unset";
}

/// <summary>
/// Declared as a struct, so ExecuteReader is checked with a value type as well as a class.
/// </summary>
public struct UserName
{
    public string Name { get; set; }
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

public class Server
{
    public readonly string Connection;

    public static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public Server()
    {
        int port = FreePort();
        string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        new Thread(() => SqlServer.Main(new[] { port.ToString(), data })) { IsBackground = true }.Start();
        // Polls 50 ms apart until the server accepts a connection; the when filter swallows the
        // first 100 failures and lets the 101st propagate.
        for (int i = 0; ; i++)
            try { new TcpClient("127.0.0.1", port).Close(); break; }
            catch (SocketException) when (i < 100) { Thread.Sleep(50); }
        // The stub server's login handling never reads the user ID or password, so any values
        // connect.
        Connection = "Server=127.0.0.1," + port + ";User ID=sa;Password=x;Database=Auth";
    }
}

public class Tests : IClassFixture<Server>
{
    private readonly string connection;
    private readonly DB<User> users;

    public Tests(Server server)
    {
        connection = server.Connection;
        // xUnit builds a new Tests instance per test but only one Server for the whole class, so
        // every test shares one server.
        users = new DB<User>(connection);
    }

    [Fact]
    public void DefaultConstructorReadsTheServiceConfiguration()
    {
        string address = "http://127.0.0.1:" + Server.FreePort() + "/ConnectionService";
        string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConnectionService.config");
        ServiceHost host = new ServiceHost(typeof(ConnectionService));
        host.AddServiceEndpoint(typeof(IConnectionService), new BasicHttpBinding(), address);
        host.Open();
        try
        {
            IConnectionService client = new ChannelFactory<IConnectionService>(new BasicHttpBinding(), address).CreateChannel();
            // The asserts below expect, in turn, the configured connection string, then a
            // not-found message naming the file and the endpoint, then a not-found message naming
            // the endpoint once the file is deleted.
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

    [Fact]
    public void ExecuteReaderFillsPropertiesByColumnName()
    {
        // bob's Email is NULL and no column is named Note: both keep their defaults
        Assert.Equal(new[] { "1 alice alice@example.org unset", "2 bob unset unset", "3 carol carol@example.org unset" },
            users.ExecuteReader("GetUsersInRole", new SqlParameter("@role", "Reader")).Select(u => u.Id + " " + u.Name + " " + u.Email + " " + u.Note));
    }

    [Fact]
    public void ExecuteReaderWithoutParameters()
    {
        Assert.Equal(new[] { "alice", "bob", "carol" }, users.ExecuteReader("GetUsers").Select(u => u.Name));
        Assert.Equal(new[] { "alice", "bob", "carol" }, new DB<UserName>(connection).ExecuteReader("GetUsers").Select(u => u.Name));
    }

    [Fact]
    public void ReadOneReturnsFirstRowOrDefault()
    {
        Assert.Equal("alice", users.ReadOne("GetUsersInRole", new SqlParameter("@role", "Reader")).Name);
        Assert.Null(users.ReadOne("GetUsersInRole", new SqlParameter("@role", "Nobody")));
    }

    [Fact]
    public void ExecuteScalarCastsTheValue()
    {
        // Three, matching the three Reader rows that GetUsersInRole is expected to return above.
        Assert.Equal(3L, new DB<long>(connection).ExecuteScalar("CountUsersInRole", new SqlParameter("@role", "Reader")));
    }

    [Fact]
    public void CallsAreTracedOnEntryAndExitWhenSwitchedOn()
    {
        // tests/App.config switches IWTrace on
        StringWriter lines = new StringWriter();
        TextWriterTraceListener listener = new TextWriterTraceListener(lines);
        // Trace.Listeners is process-wide, so the listener is removed in finally to keep later
        // output out of it.
        Trace.Listeners.Add(listener);
        try { users.ReadOne("GetUser", new SqlParameter("@id", 1)); }
        finally { Trace.Listeners.Remove(listener); }
        // The pattern needs an Entry line for DB`1[T].ReadOne followed by an Exit line for the
        // same method with a time in milliseconds. (?s) lets .* cross line breaks.
        Assert.Matches(@"(?s)Entry (MinoTia\.Security\.Authorization\.DataUtil\.DB`1\[T\]\.ReadOne)\s.*Exit \1 [\d.]+ ms", lines.ToString());
    }
}
