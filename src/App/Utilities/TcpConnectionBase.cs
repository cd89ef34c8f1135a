/*
 * Base class holding a TCP connection's socket, its NetworkStream, and reusable buffers. Derived
 * classes replace the socket through set_socket, which always drops the stream, and call
 * set_stream once connected. OnOpen and OnClose are hooks for them.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace App.Utilities
{
    public class TcpConnectionBase
    {
        public Socket BaseSocket { get; private set; }
        public NetworkStream BaseStream { get; private set; }
        public Stream Reader { get; protected set; }
        public Stream Writer { get; protected set; }
        /// <summary>
        /// A 4096-byte buffer allocated once per instance.
        /// </summary>
        protected byte[] _buffer { get; private set; }

        /// <summary>
        /// Scratch memory streams prepared by use_stream.
        /// </summary>
        protected MemoryStream _memory_input = null;
        protected MemoryStream _memory_output = null;
        protected MemoryStream _memory_encrypt = null;
        protected MemoryStream _memory_compress = null;
        protected MemoryStream _memory_send = null;

        public TcpConnectionBase()
        {
            _buffer = new byte[4096];
        }

        protected virtual void OnOpen()
        {
        }

        protected virtual void OnClose()
        {
        }

        internal void set_socket(Socket sck)
        {
            BaseSocket = sck;
            BaseStream = null;
        }

        internal void set_stream()
        {
            // ownsSocket is false, so disposing the stream leaves the socket open and closing it
            // stays with the connection.
            BaseStream = new NetworkStream(BaseSocket, false);
        }

        /// <summary>
        /// 初始化流
        /// </summary>
        /// <param name="ms">内存流</param>
        protected internal static void use_stream(ref MemoryStream ms)
        {
            // Creates the stream on first use; otherwise it empties the stream while keeping its
            // allocation. Either way the stream is rewound, so it can be reused for each message.
            if (ms == null)
            {
                ms = new MemoryStream();
            }
            else
            {
                ms.SetLength(0);
            }
            ms.Position = 0;
        }
    }

    public class TcpcsException : Exception
    {
        public TcpcsException() { }

        public TcpcsException(string message) : base(message) { }

        public TcpcsException(string message, Exception inner) : base(message, inner) { }

        public TcpcsException(tcpcs_error_code code) : this(code, null) { }

        /// <summary>
        /// The message joins AppHelpers.get_title(code) with the numeric code in parentheses.
        /// </summary>
        public TcpcsException(tcpcs_error_code code, Exception inner)
            : base(AppHelpers.get_title(code) + " (错误码: " + (int)code + ")", inner) { }
    }
}
