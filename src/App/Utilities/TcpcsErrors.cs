/*
 * Defines the error types of the request protocol. Server-side and client-side exceptions both
 * derive from TcpcsException and pass it either a message or a tcpcs_error_code. The numbered
 * error codes carry their display text in Title attributes, and a separate enum holds the bit
 * flags carried in a buffered frame's flag byte.
 */
using System;
using System.Net.Sockets;

namespace App.Utilities
{
    public class TcpcsServerException : TcpcsException
    {
        /// <summary>
        /// The parameterless form uses a fixed default message.
        /// </summary>
        public TcpcsServerException()
            : base("服务器错误。")
        { }

        public TcpcsServerException(string message)
            : base(message)
        { }

        public TcpcsServerException(string message, Exception inner)
            : base(message, inner)
        { }

        public TcpcsServerException(tcpcs_error_code code)
            : base(code)
        { }

        public TcpcsServerException(tcpcs_error_code code, Exception inner)
            : base(code, inner)
        { }
    }

    public class TcpcsClientException : TcpcsException
    {
        public TcpcsClientException()
            : base("客户端错误。")
        { }

        public TcpcsClientException(string message)
            : base(message)
        { }

        public TcpcsClientException(string message, Exception inner)
            : base(message, inner)
        { }

        public TcpcsClientException(tcpcs_error_code code)
            : base(code)
        { }

        public TcpcsClientException(tcpcs_error_code code, Exception inner)
            : base(code, inner)
        { }
    }
    
    /// <summary>
    /// The codes after server are numbered implicitly, so invalid_version is 4 and so on up to
    /// unknown_command at 8. These integers travel in fail streams and in client error results.
    /// </summary>
    public enum tcpcs_error_code
    {
        [Title("执行成功。")]
        success = 0,

        [Title("一般错误。")]
        general = 1,

        [Title("客户端错误。")]
        client = 2,
        
        [Title("服务器错误。")]
        server = 3,

        [Title("协议错误。无法识别的版本。")]
        invalid_version,

        [Title("协议错误。无法识别的方法。")]
        invalid_method,

        [Title("协议错误。无效标志位。")]
        invalid_flag,

        [Title("使用了暂未实现的功能。")]
        not_support,

        [Title("无效命令。")]
        unknown_command,

    }

    /// <summary>
    /// BufferFrameFlag
    /// </summary>
    [Flags]
    public enum BufferFrameFlag : byte
    {
        none = 0,
        encrypt = 1,
        compress = 2,

        headers = 4,

        /// <summary>
        /// 248 is 0xF8, the five bits above the three defined flags; the server rejects a frame
        /// that has any of them set.
        /// </summary>
        unused = 248,
    }
}
