/*
 * Pairs a worker for each connection with a listener that keeps a pool of workers.
 * tcpslistener<T>.Start queues _start on the thread pool; _start binds the port and polls it until
 * Stop sets the exit flag. Each accepted socket goes to a T popped from the pool, and that
 * worker's Work method runs on a pool thread. Work calls OnOpen, HandleRequest and OnClose, then
 * shuts down and closes the socket and returns itself through RecycleServer, which clears its
 * socket and pushes it back onto the pool. Stop blocks until the loop has closed the listening
 * socket and set IsExited.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace App.Utilities
{
    /// <summary>
    /// Tcp Server
    /// </summary>
    public class TcpServer : TcpConnectionBase
    {
        /// <summary>
        /// Set from the state argument of Work, which is the listener that queued it; it is used at
        /// the end to return this worker to the pool.
        /// </summary>
        protected itcpslistenerforserver Listener { get; private set; }

        internal void Work(object state)
        {
            this.Listener = state as itcpslistenerforserver;

            // Captured before the socket closes so that the closing log line can still name the
            // peer.
            EndPoint remote = this.BaseSocket.RemoteEndPoint;

            Log.write(xloglevel.notice, "++++ {0}", remote);
            
            // An exception from OnOpen, HandleRequest or OnClose skips the remaining steps and
            // goes to OnError as not ignorable; shutdown, close and recycling still run
            // afterwards.
            try
            {
                this.OnOpen();
                this.HandleRequest();
                this.OnClose();

            }
            catch (Exception ex)
            {
                this.OnError(ex, false);
            }
           
            // Shutdown and Close each have their own try, so a failure in one skips neither the
            // other nor the recycle; their errors are reported as ignorable.
            try
            {
                this.BaseSocket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception ex)
            {
                this.OnError(ex, true);
            }
            
            try
            {
                this.BaseSocket.Close();
            }
            catch (Exception ex)
            {
                this.OnError(ex, true);
            }
            
            // Once pushed back, this worker can be popped and reused by the accept loop for
            // another connection.
            this.Listener.RecycleServer(this);
            Log.write(xloglevel.notice, "---- {0}", remote);
        }

        /// <summary>
        /// The base version throws NotSupportedException, which Work passes to OnError; subclasses
        /// supply the protocol loop.
        /// </summary>
        protected virtual void HandleRequest()
        {
            throw new NotSupportedException();
        }

        protected virtual void OnError(Exception e, bool canbeignored)
        {
            ErrorHandling.save_exception(e, canbeignored);
        }
    }

    /// <summary>
    /// Tcp Server Listener: runs a pooled T for each connection
    /// </summary>
    public class tcpslistener<T> : itcpslistener, itcpslistenerforserver where T : TcpServer, new()
    {
        /// <summary>
        /// Backlog passed to Listen; the pool count is passed to the xpool constructor.
        /// </summary>
        private const int _default_back_log = 100;
        private const int _default_pool_count = 100;

        private Socket _listenSocket = null;
        private xpool<T> _pool = null;
        /// <summary>
        /// volatile so that the accept loop on a pool thread sees the write made by Stop.
        /// </summary>
        private volatile bool _pendingExit = false;

        public bool IsExited { get; private set; }

        public tcpslistener()
        {
            _pool = new xpool<T>(_default_pool_count);
            // Starts true so that Stop on a listener that was never started returns at once.
            this.IsExited = true;
        }

        public void Start(int port)
        {
            // Cleared before queuing so that a listener stopped earlier can be started again.
            _pendingExit = false;
            ThreadPool.QueueUserWorkItem(this._start, port);
        }
        
        public void Stop()
        {
            this._stop();
        }

        /// <summary>
        /// Expects the T that Work passes as itself; its socket is cleared before it goes back into
        /// the pool.
        /// </summary>
        public void RecycleServer(object server)
        {
            T t = server as T;

            t.set_socket(null);
            _pool.Push(t);
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnStop()
        {
        }

        /// <summary>
        /// Runs on a pool thread; state is the port boxed by Start.
        /// </summary>
        private void _start(object state)
        {
            Log.write(xloglevel.notice, "Server starting...");

            this.IsExited = false;
            this.OnStart();

            _listenSocket = AppHelpers.create_tcp_socket();

            IPEndPoint local_ep = new IPEndPoint(IPAddress.Any, (int)state);
            // If Bind or Listen fails, the exception is saved, the socket is closed and IsExited
            // is set back to true, so Stop does not keep waiting.
            try
            {
                _listenSocket.Bind(local_ep);
                _listenSocket.Listen(_default_back_log);
            }
            catch (SocketException ex)
            {
                ErrorHandling.save_exception(ex);
                _listenSocket.Close();
                this.IsExited = true;
                return;
            }

            Log.write(xloglevel.notice, "Socket listening at {0}...", _listenSocket.LocalEndPoint);

            Log.write(xloglevel.notice, "Waiting for connections...");
            
            // Poll with a 1-microsecond timeout, followed by a 1 ms sleep, lets the loop see
            // _pendingExit within about a millisecond instead of blocking in Accept.
            while (!_pendingExit)
            {
                if (!_listenSocket.Poll(1, SelectMode.SelectRead))
                {
                    Thread.Sleep(1);
                    continue;
                }
                
                Socket remote = _listenSocket.Accept();
                T work = _pool.Pop();

                work.set_socket(remote);
                work.set_stream();

                // The listener itself is the state, which Work stores as Listener for recycling.
                ThreadPool.QueueUserWorkItem(work.Work, this);
            }
            
            _listenSocket.Close();
            Log.write(xloglevel.notice, "Socket closed.");
            this.OnStop();
            
            this.IsExited = true;
            Log.write(xloglevel.notice, "Server stopped.");
        }

        /// <summary>
        /// Waits in 1 ms sleeps until _start has closed the socket, run OnStop and set IsExited.
        /// </summary>
        private void _stop()
        {
            _pendingExit = true;
            
            while (!this.IsExited)
            {
                Thread.Sleep(1);
            }
        }
    }

    /// <summary>
    /// Tcp Server Listener
    /// </summary>
    public interface itcpslistener
    {
        bool IsExited { get; }
        void Start(int port);
        void Stop();
    }

    /// <summary>
    /// The narrow view given to workers, used only to return themselves to the pool.
    /// </summary>
    public interface itcpslistenerforserver
    {
        void RecycleServer(object server);
    }
}
