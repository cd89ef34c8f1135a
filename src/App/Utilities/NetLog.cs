/*
 * Copies log output to TCP viewers. enable_server_netlog or enable_client_netlog binds the first
 * free port in its range, starts an asynchronous accept loop that adds each connected viewer to a
 * shared list, and attaches netlog_write_log to Log.on_write. Each write that Log then reports is
 * sent as UTF-8 text to every viewer in the list. The accept callback and the log handler both use
 * the list, and each takes its lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace App.Utilities
{
    public static class NetLog
    {
        /// <summary>
        /// Whole days between a fixed reference date and the local clock, so the value goes up by
        /// one each day.
        /// </summary>
        public static int build_number
        {
            get { return (DateTime.Now - new DateTime(2010, 7, 22)).Days; }
        }

        /// <summary>
        /// Minutes since local midnight, from 0 to 1439; for example 14:05 gives 14*60+5 = 845.
        /// </summary>
        public static int revision_number
        {
            get { return (DateTime.Now.Hour * 60) + (DateTime.Now.Minute); }
        }
        
        /// <summary>
        /// The server range is 7710..7729 and the client range is 7730..7759, so the two ranges do
        /// not overlap.
        /// </summary>
        public const int netlog_server_port_start = 7710;
        public const int netlog_server_port_count = 20;

        public const int netlog_client_port_start = 7730;
        public const int netlog_client_port_count = 30;
        
        private const int _default_back_log = 100;

        public static void enable_server_netlog()
        {
            enable_netlog(netlog_server_port_start, netlog_server_port_count);
        }

        public static void enable_client_netlog()
        {
            enable_netlog(netlog_client_port_start, netlog_client_port_count);
        }

        private static void enable_netlog(int port_start, int port_count)
        {
            // Ports are tried in order, and the loop stops at the first one that binds. A
            // SocketException from Bind closes that socket and moves on to the next port.
            for (int port = port_start; port < port_start + port_count; ++port)
            {
                Socket listen_socket = AppHelpers.create_tcp_socket();
                try
                {
                    listen_socket.Bind(new IPEndPoint(IPAddress.Any, port));
                }
                catch (SocketException)
                {
                    listen_socket.Close();
                    continue;
                }
                listen_socket.Listen(_default_back_log);

                Log.write(xloglevel.notice, "Netlog listening at {0}...", listen_socket.LocalEndPoint);

                // The listening socket is passed as the async state so that netlog_accept can
                // start the next accept on it.
                listen_socket.BeginAccept(netlog_accept, listen_socket);
                Log.on_write += netlog_write_log;
                // Returning here keeps the no-free-port warning below from being logged after a
                // successful bind.
                return;
            }
            // Reached only when every port in the range failed to bind; for the server range this
            // reports 7710-7729.
            Log.write(xloglevel.warn, "Netlog has no free port in {0}-{1}.", port_start, port_start + port_count - 1);
        }

        /// <summary>
        /// Finishes one accept, adds the viewer under the list lock, and then starts the next
        /// accept, so the listener keeps accepting connections.
        /// </summary>
        private static void netlog_accept(IAsyncResult ar)
        {
            Socket listen_socket = ar.AsyncState as Socket;
            Socket viewer = listen_socket.EndAccept(ar);
            lock (_netlog_viewers)
            {
                _netlog_viewers.Add(viewer);
            }
            listen_socket.BeginAccept(netlog_accept, listen_socket);
        }

        private static void netlog_write_log(object sender, xlogwriteeventargs ea)
        {
            // 格式：<等级> <日志>
            string text = string.Format("{0} {1}{2}", Log.get_level_char(ea.level), ea.text, AppHelpers.NewLine);
            byte[] data = Encoding.UTF8.GetBytes(text);
            lock (_netlog_viewers)
            {
                // The list is walked backwards so that RemoveAt(i) after a failed Send does not
                // shift viewers that have not been visited yet. A viewer whose Send throws is
                // closed and dropped.
                for (int i = _netlog_viewers.Count - 1; i >= 0; --i)
                {
                    try
                    {
                        _netlog_viewers[i].Send(data);
                    }
                    catch (SocketException)
                    {
                        _netlog_viewers[i].Close();
                        _netlog_viewers.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Connected viewer sockets, guarded by locking the list itself.
        /// </summary>
        private static List<Socket> _netlog_viewers = new List<Socket>();
    }
}
