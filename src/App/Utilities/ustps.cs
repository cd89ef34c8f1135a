/*
 * Server side of the request protocol for one connection. HandleRequest reads two-byte request
 * headers in a loop and dispatches keepalive, direct and string methods until a handler returns
 * false or the stream ends. An exception ends the loop and reaches OnError, which tries to send a
 * failure reply. A string call reads the flag byte and the framed body, looks up a non-public
 * instance method with the requested name declared on the runtime type, and invokes it with the
 * string arguments. It then sends back the Response, or a fail stream if the call threw, framed
 * with the request's flags.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;

namespace App.Utilities
{
    public class ustps : TcpServer
    {
        protected ustprequest Request { get; private set; }
        protected ustpresponse Response { get; private set; }

        public ustps()
        {
            this.Request = new ustprequest();
            this.Response = new ustpresponse();
        }

        protected override void HandleRequest()
        {
            while (true)
            {
                byte method;
                // false means the peer closed the stream. A bad version throws and leaves through
                // the OnError call in Work.
                if (!ustpcs.parse_request_header(this.BaseStream, out method, this._buffer)) break;

                if (method == ustpcs._stringmethod)
                {
                    if (!this.handle_string()) break;
                }
                else if (method == ustpcs._directmethod)
                {
                    if (!this.handle_direct()) break;
                }
                else if (method == ustpcs._keepalivemethod)
                {
                    if (!this.handle_keepalive()) break;
                }
                else
                {
                    if (!this.OnUnknownMethod()) break;
                }
            }
        }

        /// <summary>
        /// After the base saves the error, a failure header and a server fail stream with the
        /// exception text are sent if the socket still reports connected. Any error while sending
        /// is saved as ignorable.
        /// </summary>
        protected override void OnError(Exception ex, bool canbeignored)
        {
            base.OnError(ex, canbeignored);

            try
            {
                if (this.BaseSocket.Connected)
                {
                    ustpcs.build_response_header(ref this._memory_send, false);
                    AppHelpers.write(this.BaseStream, this._memory_send);

                    ustpcs.build_fail_stream(ref this._memory_output, tcpcs_error_code.server, ErrorHandling.get_ex_text(ex));
                    AppHelpers.write(this.BaseStream, this._memory_output);
                }
            }
            catch (Exception e)
            {
                ErrorHandling.save_exception(e, true);
            }
        }

        private bool handle_keepalive()
        {
            Log.write(xloglevel.info, "<*KeepAlive>");
            
            ustpcs.build_response_header(ref this._memory_send, true);
            AppHelpers.write(this.BaseStream, this._memory_send);

            return true;
        }

        /// <summary>
        /// Replies with success, then hands the raw stream to OnDirectMethod, whose result decides
        /// whether the header loop continues; the base version throws not_support.
        /// </summary>
        private bool handle_direct()
        {
            Log.write(xloglevel.notice, "<*Direct>");

            this.Reader = this.BaseStream;
            this.Writer = this.BaseStream;

            ustpcs.build_response_header(ref this._memory_output, true);

            AppHelpers.write(this.Writer, this._memory_output);

            return this.OnDirectMethod();
        }

        private bool handle_string()
        {
            long time1 = DateTime.Now.Ticks;

            // ReadByte returns -1 at end of stream, which casts to 255 and so fails the
            // unused-bits check as invalid_flag.
            BufferFrameFlag flags = (BufferFrameFlag)this.BaseStream.ReadByte();
            if ((flags & BufferFrameFlag.unused) != 0) throw new TcpcsClientException(tcpcs_error_code.invalid_flag);

            this.Reader = ustpcs.parse_buffer_stream(this._buffer, flags, this.BaseStream, ref this._memory_input, ref this._memory_encrypt, ref this._memory_compress);
            if (this.Reader == null) return false;

            // Anything the invoked method writes to Writer lands in the body ahead of the
            // serialized Response.
            TcpConnectionBase.use_stream(ref this._memory_output);
            this.Writer = this._memory_output;

            bool ok = true;
            // A failure in dispatch becomes a fail stream with code general. Client exceptions are
            // not saved to the error log, while all others are.
            try
            {
                this.string_dispatch(flags);
            }
            catch (Exception e)
            {
                ok = false;

                if (!(e is TcpcsClientException))
                {
                    ErrorHandling.save_exception(e);
                }

                ustpcs.build_fail_stream(ref this._memory_output, tcpcs_error_code.general, ErrorHandling.get_ex_text(e));
            }

            // The reply reuses the request's flags, so a compressed request gets a compressed
            // reply. The status byte tells the client whether the body is a Response or a fail
            // stream.
            ustpcs.build_response_header(ref this._memory_send, ok);
            this._memory_send.WriteByte((byte)flags);

            MemoryStream msout = ustpcs.build_buffer_stream(flags, this._memory_output, ref this._memory_compress, ref this._memory_encrypt);

            AppHelpers.write(this._memory_send, (int)msout.Length);
            AppHelpers.write(this._memory_send, msout);
            AppHelpers.write(this.BaseStream, this._memory_send);

            long time2 = DateTime.Now.Ticks;
            // Ticks are 100 ns, so dividing by 10,000,000 gives seconds; 2,500,000 ticks logs
            // 0.250 sec.
            Log.write(xloglevel.notice, "[{0}] {1:0,0}/{2:0,0} byte(s) @ {3:0.000} sec", ok ? "OK" : "EE", this._memory_send.Length, this._memory_output.Length, (time2 - time1) / 10000000.0f);
            return true;
        }

        private void string_dispatch(BufferFrameFlag flags)
        {
            string method = null;
            object[] args = null;

            bool useheaders = flags.HasFlag(BufferFrameFlag.headers);
            if (useheaders)
            {
                this.Request.Read(this.Reader);
                method = this.Request.Method;
            }
            else
            {
                method = AppHelpers.read_string_x1(this.Reader);

                // Arguments are one count byte followed by that many x4 strings; -1 means the body
                // ended.
                int count = this.Reader.ReadByte();
                if (count == -1) throw new TcpcsClientException(tcpcs_error_code.general);

                args = new object[count];
                for (int i = 0; i < count; ++i)
                {
                    args[i] = AppHelpers.read_string_x4(this.Reader);
                }
            }

            Log.write(xloglevel.notice, "<{0}{1}>", method, useheaders ? ":" : string.Empty);

            this.OnPreStringMethod(method);

            // Finds only non-public instance methods declared on the runtime type itself, not
            // inherited ones. If no method matches, the call reports unknown_command, and
            // overloads sharing the name make GetMethod throw AmbiguousMatchException. In headers
            // mode args stays null, so only parameterless methods can be invoked there.
            MethodInfo m =
                this.GetType().GetMethod(
                    method,
                    BindingFlags.InvokeMethod | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);

            if (m == null) throw new TcpcsClientException(tcpcs_error_code.unknown_command);

            // Clear empties only the pairs, not Result, so a method returning something other than
            // string leaves Result as the previous call or the method itself set it.
            this.Response.Clear();
            object o = m.Invoke(this, args);

            if (m.ReturnType.Equals(typeof(string)))
            {
                this.Response.Result = o as string;
            }

            this.Response.Write(this._memory_output);
        }

        protected virtual bool OnDirectMethod()
        {
            throw new TcpcsClientException(tcpcs_error_code.not_support);
        }

        /// <summary>
        /// Hook called with the method name before lookup; throwing here turns the call into a
        /// failure reply.
        /// </summary>
        protected virtual void OnPreStringMethod(string method)
        {
        }

        /// <summary>
        /// The base version throws invalid_method, which ends the connection through OnError; an
        /// override that returns true keeps reading headers.
        /// </summary>
        protected virtual bool OnUnknownMethod()
        {
            throw new TcpcsClientException(tcpcs_error_code.invalid_method);
        }
    }
}
