/*
 * Client side of the request protocol, built on TcpConnection. keepalive and use_direct send a
 * two-byte header and check the two-byte reply. getstringres sends a compressed call, made either
 * of the Request headers or of a method name with string arguments, and reads the reply into
 * Response or into an error code and message. Each operation ends by returning the result of
 * set_error, and the getstringres wrappers turn any exception into a general error. Request,
 * Response and the scratch memory streams are reused across calls, so one instance serves one call
 * at a time.
 */
using System;
using System.IO;

using System.Net.Sockets;

namespace App.Utilities
{
    public class ustpc : TcpConnection
    {
        /// <summary>
        /// How many times getstringres tries to write the request; values below 1 throw, and the
        /// default of 1 means no retry.
        /// </summary>
        public int try_getres_times
        {
            get { return this._try_getres_times; }
            set
            {
                if (value < 1) throw new ArgumentOutOfRangeException();
                this._try_getres_times = value;
            }
        }
        private int _try_getres_times = 1;

        public ustprequest Request { get; private set; }
        public ustpresponse Response { get; private set; }

        public ustpc()
            : this(string.Empty, 0)
        { }
        
        public ustpc(string host, int port)
            : base(host, port)
        {
            this.Request = new ustprequest();
            this.Response = new ustpresponse();
        }

        /// <summary>
        /// The reply must be the protocol version byte followed by the success status. Any other
        /// first byte reports invalid_version, and any other second byte reports general.
        /// </summary>
        public bool keepalive()
        {
            SocketError se = this.check_connect();
            if (se != SocketError.Success) return this.set_error(se, "无法连接服务器, 请检查网络设置。");
            
            Log.write(xloglevel.info, "<*KeepAlive>");

            ustpcs.build_request_header(ref this._memory_send, ustpcs._keepalivemethod);

            try
            {
                AppHelpers.write(this.BaseStream, this._memory_send);
                // A false result from AppHelpers.read, meaning the two reply bytes did not arrive,
                // reports code 1 with a read-error message.
                if (!AppHelpers.read(this.BaseStream, this._buffer, 0, 2)) return this.set_error(1, "网络读取错误1。");
            }
            catch (IOException e)
            {
                ErrorHandling.save_exception(e);
                return this.set_error(tcpcs_error_code.general, e.Message);
            }
            if (_buffer[0] != ustpcs._version) return this.set_error(tcpcs_error_code.invalid_version);

            if (_buffer[1] != ustpcs._successstatus) return this.set_error(tcpcs_error_code.general);

            return this.set_error();
        }

        public bool use_direct()
        {
            SocketError se = this.check_connect();
            if (se != SocketError.Success) return this.set_error(se, "无法连接服务器, 请检查网络设置。");
            
            Log.write(xloglevel.notice, "<*Direct>");

            ustpcs.build_request_header(ref this._memory_send, ustpcs._directmethod);

            try
            {
                AppHelpers.write(this.BaseStream, this._memory_send);
                if (!AppHelpers.read(this.BaseStream, this._buffer, 0, 2)) return this.set_error(1, "网络读取错误1。");
            }
            catch (IOException e)
            {
                ErrorHandling.save_exception(e);
                return this.set_error(tcpcs_error_code.general, e.Message);
            }
            if (_buffer[0] != ustpcs._version) return this.set_error(tcpcs_error_code.invalid_version);

            if (_buffer[1] != ustpcs._successstatus) return this.set_error(tcpcs_error_code.general);

            // After a successful direct reply, the raw socket stream becomes both Reader and
            // Writer, so later traffic skips framing and compression.
            this.Reader = this.BaseStream;
            this.Writer = this.BaseStream;
            return this.set_error();
        }

        /// <summary>
        /// Sends whatever Request currently holds, with the headers flag set.
        /// </summary>
        public bool getstringres()
        {
            try
            {
                return this.getstringres(true, null, null);
            }
            catch (Exception e)
            {
                ErrorHandling.save_exception(e);
                return this.set_error(tcpcs_error_code.general, ErrorHandling.get_ex_text(e));
            }
        }

        /// <summary>
        /// Each argument is sent as its ToString text. The count is cast to a byte, so 256
        /// arguments would be written as 0.
        /// </summary>
        public bool getstringres(string method, params object[] args)
        {
            try
            {
                return this.getstringres(false, method, args);
            }
            catch (Exception e)
            {
                ErrorHandling.save_exception(e);
                return this.set_error(tcpcs_error_code.general, ErrorHandling.get_ex_text(e));
            }
        }

        private bool getstringres(bool useheaders, string method, object[] args)
        {
            Log.write("+ ustp.get >{0}<", method);

            SocketError se = this.check_connect();
            if (se != SocketError.Success) return this.set_error(se, "无法连接服务器, 请检查网络设置。");

            TcpConnectionBase.use_stream(ref this._memory_output);

            // Calls are always compressed. The headers bit is added only for the Request form, and
            // method is taken from Request so that the log line can show it.
            BufferFrameFlag flags = BufferFrameFlag.compress;
            if (useheaders)
            {
                this.Request.Write(this._memory_output);

                flags |= BufferFrameFlag.headers;
                method = this.Request.Method;
            }
            else
            {
                AppHelpers.write_string_x1(this._memory_output, method);
                this._memory_output.WriteByte((byte)args.Length);
                
                foreach (object arg in args)
                {
                    AppHelpers.write_string_x4(this._memory_output, arg.ToString());
                }
            }

            Log.write(xloglevel.notice, ">{0}{1}<", method, useheaders ? ":" : string.Empty);

            // Frame layout is the version, the string method byte, the flag byte, the body length
            // as an int, and then the body. A call with headers starts 05 02 06 (compress 2 plus
            // headers 4), and a plain call starts 05 02 02.
            MemoryStream msout = ustpcs.build_buffer_stream(flags, this._memory_output, ref this._memory_compress, ref this._memory_encrypt);

            ustpcs.build_request_header(ref this._memory_send, ustpcs._stringmethod);
            this._memory_send.WriteByte((byte)flags);
            AppHelpers.write(this._memory_send, (int)msout.Length);
            AppHelpers.write(this._memory_send, msout);

            // Only the write is retried. On IOException the socket is closed and cleared and
            // try_connect runs, and the last failing attempt returns the error; with
            // try_getres_times set to 3, two failures reconnect twice and a third reports general.
            for (var i = 0; i < this.try_getres_times; ++i)
            {
                try
                {
                    AppHelpers.write(this.BaseStream, this._memory_send);
                    break;
                }
                catch (IOException e)
                {
                    ErrorHandling.save_exception(e);
                    if (i == this.try_getres_times - 1) return this.set_error(tcpcs_error_code.general, e.Message);

                    this.BaseSocket.Close();
                    this.set_socket(null);
                    se = this.try_connect();
                    if (se != SocketError.Success) return this.set_error(se);
                }
            }

            byte status;
            // A version mismatch here throws TcpcsClientException, which the public wrappers turn
            // into a general error.
            if (!ustpcs.parse_response_header(this.BaseStream, out status, this._buffer)) return this.set_error(1, "网络读取错误1。");

            int response_flag = this.BaseStream.ReadByte();
            if (response_flag == -1) return this.set_error(1, "网络读取错误2。");
            
            BufferFrameFlag response_flags = (BufferFrameFlag)response_flag;

            // Reader is the decompressed body. null means the length was negative or the stream
            // ended early.
            this.Reader = ustpcs.parse_buffer_stream(this._buffer, response_flags, this.BaseStream, ref this._memory_input, ref this._memory_encrypt, ref this._memory_compress);
            if (this.Reader == null) return this.set_error(1, "网络读取错误3。");

            // The body is read even on failure because it carries the fail stream, whose code and
            // message are returned here.
            if (status != ustpcs._successstatus)
            {
                int code;
                string message;

                ustpcs.parse_fail_stream(this.Reader, out code, out message);
                
                return this.set_error(code, message);
            }

            this.Response.Read(this.Reader);
            
            Log.write("- ustp.get >{0}<", method);

            return this.set_error();
        }
        
        /// <summary>
        /// The message is the Title text of the code.
        /// </summary>
        protected bool set_error(tcpcs_error_code code)
        {
            return base.set_error((int)code, AppHelpers.get_title(code));
        }

        /// <summary>
        /// Appends the code name in parentheses, so a message x for general becomes "x (general)".
        /// </summary>
        protected bool set_error(tcpcs_error_code code, string message)
        {
            return base.set_error((int)code, message + " (" + code + ")");
        }
    }
}
