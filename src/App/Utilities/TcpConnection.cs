/*
 * Client TCP connection that opens on demand, with retries and a timeout. Open stores the target
 * and calls check_connect. check_connect probes an existing socket with a zero-byte send and falls
 * back to try_connect when there is no socket or the probe fails. try_connect closes any old
 * socket and calls do_connect up to try_connect_times times, sleeping try_connect_interval
 * milliseconds between attempts. do_connect connects asynchronously and waits up to
 * connect_timeout milliseconds. It then attaches the network stream, sets keep-alive and raises
 * Connected through OnOpen. ErrorCode and ErrorMessage describe the last attempt.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace App.Utilities
{
    public class TcpConnection : TcpConnectionBase
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public bool KeepAlive { get; set; }
        /// <summary>
        /// Zero with an empty message after a successful connect; otherwise a SocketError value, or
        /// 1 when OnOpen failed.
        /// </summary>
        public int ErrorCode { get; protected set; }
        public string ErrorMessage { get; protected set; }

        /// <summary>
        /// Raised by OnOpen, with null event arguments, after each successful connect.
        /// </summary>
        public event EventHandler Connected;

        /// <summary>
        /// 获取或设置重试次数。
        /// </summary>
        public int try_connect_times
        {
            get { return _try_connect_times; }
            // Values below 1 are rejected, so at least one attempt is always made.
            set { if (value < 1) throw new System.ArgumentOutOfRangeException(); _try_connect_times = value; }
        }
        /// <summary>
        /// 获取或设置重试间隔时间。
        /// </summary>
        public int try_connect_interval
        {
            get { return _try_connect_interval; }
            // Milliseconds passed to Thread.Sleep between attempts.
            set { if (value < 1) throw new System.ArgumentOutOfRangeException(); _try_connect_interval = value; }
        }
        /// <summary>
        /// 获取或设置连接超时时间。
        /// </summary>
        public int connect_timeout
        {
            get { return _connect_timeout; }
            // Milliseconds do_connect waits for the connect callback.
            set { if (value < 1) throw new System.ArgumentOutOfRangeException(); _connect_timeout = value; }
        }

        /// <summary>
        /// Chains with an empty host and port 0, so a target has to be set or passed to Open before
        /// connecting.
        /// </summary>
        public TcpConnection()
            : this(string.Empty, 0)
        {
        }

        /// <summary>
        /// Defaults: one attempt, 1000 ms between attempts and a 3000 ms timeout.
        /// </summary>
        private int _try_connect_times = 1;
        private int _try_connect_interval = 1000;
        private int _connect_timeout = 3000;

        public TcpConnection(string host, int port)
        {
            Host = host;
            Port = port;
            // Keep-alive stays on unless it is turned off before connecting.
            KeepAlive = true;
        }

        /// <summary>
        /// 根据预设的IP和端口建立连接。
        /// </summary>
        /// <returns>成功返回true，失败返回false。</returns>
        public bool Open()
        {
            return Open(Host, Port);
        }

        /// <summary>
        /// 用指定的IP和端口建立连接。
        /// </summary>
        /// <param name="host">IP地址（或主机名）。</param>
        /// <param name="port">端口。</param>
        /// <returns>成功返回true，失败返回false。</returns>
        public virtual bool Open(string host, int port)
        {
            Host = host;
            Port = port;
            // True when the existing socket passes the probe or a new connection is made.
            return check_connect() == SocketError.Success;
        }

        /// <summary>
        /// 断开连接。
        /// </summary>
        public virtual void Close()
        {
            // OnClose runs first, while BaseSocket is still set.
            OnClose();

            if (BaseSocket != null)
            {
                try
                {
                    // Shutdown is attempted only on a connected socket; failures here and in Close
                    // are saved as reports and do not stop the cleanup.
                    if (BaseSocket.Connected)
                    {
                        BaseSocket.Shutdown(SocketShutdown.Both);
                    }
                }
                catch (System.Exception ex)
                {
                    ErrorHandling.save_exception(ex, true);
                }

                try
                {
                    BaseSocket.Close();
                }
                catch (System.Exception ex)
                {
                    ErrorHandling.save_exception(ex, true);
                }

                // Clears both BaseSocket and BaseStream, so the next check_connect reconnects.
                set_socket(null);
            }
        }

        protected override void OnOpen()
        {
            base.OnOpen();
            if(Connected != null)
            {
                Connected(this, null);
            }
        }

        /// <summary>
        /// The set_error overloads return false whenever they record an error and true when
        /// clearing one, so callers can return their result directly.
        /// </summary>
        protected bool set_error()
        {
            ErrorCode = 0;
            ErrorMessage = string.Empty;
            return true;
        }

        protected bool set_error(string message)
        {
            return set_error(1, message);
        }

        protected bool set_error(int code)
        {
            return set_error(code, code.ToString());
        }

        protected bool set_error(int code, string message)
        {
            ErrorCode = code;
            ErrorMessage = message;
            return false;
        }

        protected bool set_error(SocketError se)
        {
            return set_error(se, "网络错误。");
        }

        /// <summary>
        /// For example, SocketError.TimedOut gives code 10060 and the message followed by "
        /// (TimedOut)".
        /// </summary>
        protected bool set_error(SocketError se, string message)
        {
            return set_error((int)se, message + " (" + se + ")");
        }

        /// <summary>
        /// 检查连接是否正常，不正常时尝试连接。
        /// </summary>
        /// <returns>连接结果的错误码。</returns>
        protected SocketError check_connect()
        {
            Log.write("+ check_connect");
            SocketError se = SocketError.SocketError;

            if (BaseSocket == null)
            {
                se = try_connect();
            }
            else
            {
                // The socket is made blocking for the probe so the zero-byte send reports its
                // state at once; the original mode is restored in finally.
                bool blocking = BaseSocket.Blocking;
                try
                {
                    BaseSocket.Blocking = true;
                }
                catch (System.Exception ex)
                {
                    ErrorHandling.save_exception(ex, true);
                }

                try
                {
                    // Sending zero bytes is used only to see whether Send raises a
                    // SocketException.
                    byte[] data = new byte[0];
                    BaseSocket.Send(data, 0, 0, SocketFlags.None);
                    se = SocketError.Success;
                }
                catch (SocketException ex)
                {
                    // 这里直接处理掉 SocketError.WouldBlock 类型的错误而不尝试重连的函数，是针对.net sock的异步排错。
                    // 而对于其他语言，比如qt、c、c++等连接sock无需设置为异步，因为它本来就不阻塞，
                    // 所以该处的代码比较个性化，需要根据sock发送数据来调整。
                    SocketError se_ = ex.SocketErrorCode;
                    Log.write("check connection error ({0})", se_);
                    if (se_ != SocketError.WouldBlock)
                    {
                        se = se_;
                    }
                    else
                    {
                        se = SocketError.Success;
                    }
                }
                finally
                {
                    try
                    {
                        BaseSocket.Blocking = blocking;
                    }
                    catch (System.Exception ex)
                    {
                        ErrorHandling.save_exception(ex, true);
                    }
                }

                // Any probe error other than WouldBlock leads to a full reconnect.
                if (se != SocketError.Success)
                {
                    se = try_connect();
                }
            }

            Log.write("- check_connect");
            return se;
        }

        /// <summary>
        /// 尝试连接。
        /// </summary>
        /// <returns>连接结果的错误码。</returns>
        protected SocketError try_connect()
        {
            Log.write("+ try_connect");
            SocketError se = SocketError.SocketError;
            // Every attempt starts from a fresh socket, and the sleep follows every attempt but
            // the last. With 3 attempts and the default settings, a full failure takes at most 3 ×
            // 3000 + 2 × 1000 = 11000 ms.
            for (int i = 0; i < try_connect_times; i++)
            {
                if (BaseSocket != null) BaseSocket.Close();
                set_socket(null);
                se = do_connect();
                if (se == SocketError.Success)
                {
                    break;
                }
                if (i != try_connect_times - 1)
                {
                    System.Threading.Thread.Sleep(try_connect_interval);
                }
            }
            Log.write("- try_connect");
            return se;
        }

        protected SocketError do_connect()
        {
            Log.write("+ do_connect {0}:{1}", Host, Port);
            if (BaseSocket != null)
            {
                Log.write(xloglevel.error, "socket != null");
            }
            
            SocketError se = SocketError.SocketError;
            // set_socket also drops any previous stream.
            set_socket(AppHelpers.create_tcp_socket());

            AutoResetEvent wait = new AutoResetEvent(false);
            // The callback writes its error into the captured se only while se still holds its
            // initial value. It signals wait unless wait was already closed after a timeout, and
            // it ignores the ObjectDisposedException from a socket closed by that timeout.
            BaseSocket.BeginConnect(Host, Port, (IAsyncResult ar) =>
                {
                    Socket s = ar.AsyncState as Socket;
                    try
                    {
                        s.EndConnect(ar);
                    }
                    catch (SocketException ex)
                    {
                        if (se == SocketError.SocketError)
                        {
                            se = ex.SocketErrorCode;
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    finally
                    {
                        try
                        {
                            if (wait != null && !wait.SafeWaitHandle.IsClosed)
                            {
                                wait.Set();
                            }
                        }
                        catch (System.Exception ex)
                        {
                            ErrorHandling.save_exception(ex, true);
                        }
                    }
                }, BaseSocket);

            // Cleared before waiting so that the final block can tell whether OnOpen recorded its
            // own error.
            ErrorCode = 0;
            ErrorMessage = string.Empty;
            // A signal before the timeout does not mean success: if EndConnect failed, the socket
            // is not connected and se keeps the callback's error.
            if (wait.WaitOne(connect_timeout))
            {
                bool connected = false;
                try
                {
                    connected = BaseSocket.Connected;
                }
                catch (System.Exception ex)
                {
                    ErrorHandling.save_exception(ex, true);
                }
                
                if (connected)
                {
                    se = SocketError.Success;
                    set_stream();

                    if (KeepAlive)
                    {
                        // Fills the Winsock keep-alive structure with three 32-bit values: on,
                        // 30000 ms of idle time before the first probe, and 30000 ms between
                        // probes.
                        byte[] net_alive_in = new byte[12];
                        BitConverter.GetBytes(1).CopyTo(net_alive_in, 0);
                        BitConverter.GetBytes(30000).CopyTo(net_alive_in, 4);
                        BitConverter.GetBytes(30000).CopyTo(net_alive_in, 8);
                        BaseSocket.IOControl(IOControlCode.KeepAliveValues, net_alive_in, null);
                    }

                    // An exception from OnOpen, including one from a Connected handler, turns the
                    // attempt into a failure with ErrorCode 1 and the exception message, while the
                    // socket stays open.
                    try
                    {
                        OnOpen();
                    }
                    catch (System.Exception ex)
                    {
                        ErrorHandling.save_exception(ex);
                        se = SocketError.SocketError;
                        ErrorCode = 1;
                        ErrorMessage = ex.Message;
                    }
                }
            }
            else
            {
                // On timeout the socket is closed, which also runs OnClose, and the attempt
                // reports TimedOut.
                Close();
                se = SocketError.TimedOut;
            }
            // wait is closed and set to null so that a late callback skips Set.
            wait.Close();
            wait = null;

            if (se == SocketError.Success)
            {
                ErrorCode = 0;
                ErrorMessage = string.Empty;
            }
            else
            {
                // Code and message come from se only when nothing more specific was recorded; for
                // example, TimedOut gives 10060 and "TimedOut".
                if (ErrorCode == 0)
                {
                    ErrorCode = (int)se;
                    ErrorMessage = se.ToString();
                }
            }
            Log.write("- do_connect");
            return se;
        }
    }
}
