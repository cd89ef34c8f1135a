/*
 * Tests for the TCP classes of App.Utilities. echo_server defines the ustp methods that clients
 * call by name, plus a direct-mode handler. ustp_fixture starts one listener on a free port that
 * all tests in TcpTests share, and client() connects to it with retry settings. Other tests use
 * plain TcpConnection objects or a hand-made socket server that sends raw two-byte replies.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using App.Utilities;
using Xunit;

public class echo_server : ustps
{
    /// <summary>
    /// These methods are private because the server only serves non-public methods.
    /// </summary>
    private string echo(string a, string b)
    {
        return a + b;
    }

    private string headers()
    {
        this.Response.Set("target", this.Request.Target);
        // The server copies the target and the parameter n plus one into response headers, and
        // returns the request's method name as the result.
        this.Response.Set("next", this.Request.GetInt32("n") + 1);
        return this.Request.Method;
    }

    private string fail()
    {
        throw new InvalidOperationException("server failed");
    }

    /// <summary>
    /// After the client switches to direct mode, this handler reads one x1 string and writes it
    /// back in upper case.
    /// </summary>
    protected override bool OnDirectMethod()
    {
        this.Writer.write_string_x1(this.Reader.read_string_x1().ToUpper());
        return true;
    }
}

public class ustp_fixture : IDisposable
{
    public tcpslistener<echo_server> Listener = new tcpslistener<echo_server>();
    /// <summary>
    /// Field initializers run before the constructor, so the port is picked before Start is called.
    /// </summary>
    public int Port = TcpTests.free_port();

    public ustp_fixture()
    {
        Listener.Start(Port);
    }

    public void Dispose()
    {
        Listener.Stop();
    }
}

public class TcpTests : IClassFixture<ustp_fixture>
{
    private readonly ustp_fixture _server;

    public TcpTests(ustp_fixture server)
    {
        _server = server;
    }

    public static int free_port()
    {
        // Binding to port 0 makes the system assign a free port. That port is read back and the
        // listener is released.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// This byte is sent first in each reply of the hand-made server below.
    /// </summary>
    private const byte ustp_version = 5;

    private ustpc client()
    {
        ustpc c = new ustpc("127.0.0.1", _server.Port);
        c.try_connect_times = 50;
        c.try_connect_interval = 100;
        return c;
    }

    [Fact]
    public void connection_opens_to_a_listener()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            TcpConnection conn = new TcpConnection();
            int connected = 0;
            conn.Connected += (s, e) => connected++;
            // Open raises Connected once on success. Close sets BaseSocket to null.
            Assert.True(conn.Open("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
            Assert.Equal(1, connected);
            Assert.Equal(0, conn.ErrorCode);
            Assert.True(conn.BaseSocket.Connected);
            conn.Close();
            Assert.Null(conn.BaseSocket);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void connection_to_a_closed_port_fails_with_an_error_code()
    {
        TcpConnection conn = new TcpConnection("127.0.0.1", free_port());
        conn.try_connect_times = 2;
        conn.try_connect_interval = 10;
        conn.connect_timeout = 2000;
        Assert.False(conn.Open());
        // A refused connection gives false, with ErrorCode set to the SocketError value and
        // ErrorMessage set to its name.
        Assert.Equal((int)SocketError.ConnectionRefused, conn.ErrorCode);
        Assert.Equal("ConnectionRefused", conn.ErrorMessage);
    }

    [Fact]
    public void listener_on_a_port_in_use_still_stops()
    {
        TcpListener held = new TcpListener(IPAddress.Any, 0);
        held.Start();
        try
        {
            tcpslistener<echo_server> listener = new tcpslistener<echo_server>();
            // The port is already taken by another listener. Start must not throw, and Stop must
            // still return within 5 seconds.
            listener.Start(((IPEndPoint)held.LocalEndpoint).Port);
            Thread.Sleep(500);
            Assert.True(Task.Run(() => listener.Stop()).Wait(5000));
        }
        finally
        {
            held.Stop();
        }
    }

    [Fact]
    public void ustp_method_returns_its_string()
    {
        ustpc c = client();
        Assert.True(c.getstringres("echo", "ab", "中文"), c.ErrorMessage);
        Assert.Equal("ab中文", c.Response.Result);
        // The int argument 1 arrives as the text "1", so the result is 70000 + 1 = 70001
        // characters. This is longer than a 16-bit length could hold.
        Assert.True(c.getstringres("echo", new string('x', 70000), 1));
        Assert.Equal(70001, c.Response.Result.Length);
        c.Close();
    }

    [Fact]
    public void ustp_headers_carry_target_and_params()
    {
        ustpc c = client();
        // Request.New sets the method and target, and Set adds a parameter. The request parameter
        // n is not echoed back in the response headers.
        c.Request.New("headers", "the target");
        c.Request.Set("n", 41);
        Assert.True(c.getstringres(), c.ErrorMessage);
        Assert.Equal("headers", c.Response.Result);
        Assert.Equal("the target", c.Response.Get("target"));
        Assert.Equal(42, c.Response.GetInt32("next"));
        Assert.Equal(string.Empty, c.Response.Get("n"));
        c.Close();
    }

    [Fact]
    public void ustp_keepalive_and_direct()
    {
        ustpc c = client();
        Assert.True(c.keepalive(), c.ErrorMessage);
        // use_direct switches the connection to raw Reader and Writer use, and keepalive still
        // works after the direct exchange.
        Assert.True(c.use_direct(), c.ErrorMessage);
        c.Writer.write_string_x1("direct");
        Assert.Equal("DIRECT", c.Reader.read_string_x1());
        Assert.True(c.keepalive(), c.ErrorMessage);
        c.Close();
    }

    [Fact]
    public void ustp_throwing_method_gives_false_with_its_error()
    {
        ustpc c = client();
        // An exception in the server method gives false, the general error code and its message.
        // The connection stays usable afterward.
        Assert.False(c.getstringres("fail"));
        Assert.Equal((int)tcpcs_error_code.general, c.ErrorCode);
        Assert.Contains("server failed", c.ErrorMessage);

        Assert.True(c.getstringres("echo", "still", " open"), c.ErrorMessage);
        Assert.Equal("still open", c.Response.Result);
        c.Close();
    }

    [Fact]
    public void ustp_unknown_method_gives_false_with_its_error()
    {
        ustpc c = client();
        Assert.False(c.getstringres("missing"));
        Assert.Equal((int)tcpcs_error_code.general, c.ErrorCode);
        // An unknown method name gives the general code, with the unknown_command title in the
        // message. HandleRequest is refused as well.
        Assert.Contains(AppHelpers.get_title(tcpcs_error_code.unknown_command), c.ErrorMessage);

        Assert.False(c.getstringres("HandleRequest"));
        c.Close();
    }

    [Fact]
    public void ustp_direct_and_keepalive_fail_on_a_failed_or_missing_reply()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task server = Task.Run(() =>
        {
            using (Socket s = listener.AcceptSocket())
            {
                byte[] request = new byte[2];
                s.Receive(request);
                // The hand-made server reads each two-byte request and answers the first one
                // (use_direct) with 255 and the second one (keepalive) with 0. It then closes the
                // socket.
                s.Send(new byte[] { ustp_version, 255 });
                s.Receive(request);
                s.Send(new byte[] { ustp_version, 0 });
            }
        });
        try
        {
            ustpc c = new ustpc("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            // The reply 255 makes use_direct fail with the general code, while the reply 0 lets
            // keepalive succeed.
            Assert.False(c.use_direct());
            Assert.Equal((int)tcpcs_error_code.general, c.ErrorCode);
            Assert.True(c.keepalive(), c.ErrorMessage);

            Assert.True(server.Wait(5000));
            listener.Stop();
            // The server has closed the socket, so with no reply keepalive fails. It fails again
            // on a second call.
            Assert.False(c.keepalive());
            Assert.False(c.keepalive());
            c.Close();
        }
        finally
        {
            listener.Stop();
        }
    }
}
