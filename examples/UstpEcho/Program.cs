/*
 * Starts a ustp listener serving echo_server on the port given as the first argument, or 7700 when
 * there is none. It then calls the server's hello method once through a ustpc client on the
 * loopback address and prints the result or the error code and message. It returns 0 when the call
 * succeeded and 1 when it failed.
 */
using System;
using App.Utilities;

namespace UstpEcho
{
    public class echo_server : ustps
    {
        // called by name from the client; only non-public methods are served
        private string hello(string name)
        {
            return "hello, " + name;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // A first argument that is not a number makes int.Parse throw before anything starts.
            int port = args.Length > 0 ? int.Parse(args[0]) : 7700;

            tcpslistener<echo_server> listener = new tcpslistener<echo_server>();
            listener.Start(port);

            ustpc client = new ustpc("127.0.0.1", port);
            client.try_connect_times = 50;
            client.try_connect_interval = 100;

            bool ok = client.getstringres("hello", "ustp");
            Console.WriteLine(ok ? client.Response.Result : "error " + client.ErrorCode + ": " + client.ErrorMessage);

            // The client is closed before the listener is stopped.
            client.Close();
            listener.Stop();
            return ok ? 0 : 1;
        }
    }
}
