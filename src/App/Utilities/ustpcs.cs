/*
 * Framing helpers shared by client and server. Each frame starts with two bytes: the version, then
 * a method for requests or a status for responses. String calls add a flag byte and a body
 * prefixed with its length, optionally compressed as a single-entry zip protected by a fixed
 * password. Failures travel as a fail stream inside that body: a zero byte, an int code and a
 * string message. Callers pass reusable MemoryStreams by ref, and the stream returned may be one
 * of them, so its contents hold only until the next call with the same streams.
 */
using System;
using System.IO;
using Ionic.Zip;

namespace App.Utilities
{
    internal class ustpcs
    {
        public const byte _version = 5;
        
        public const byte _keepalivemethod = 0;
        public const byte _directmethod = 1;
        public const byte _stringmethod = 2;

        /// <summary>
        /// Status 0 means success and 255 means failure; the client treats any byte other than 0 as
        /// failure.
        /// </summary>
        public const byte _successstatus = 0;
        public const byte _failstatus = 255;

        private const string _compresspassword = "<compress-password>";

        public static bool parse_request_header(Stream s, out byte method, byte[] buffer)
        {
            return ustpcs.parse_frame_header(s, out method, buffer, 0);
        }

        public static bool parse_response_header(Stream s, out byte status, byte[] buffer)
        {
            return ustpcs.parse_frame_header(s, out status, buffer, 0);
        }

        /// <summary>
        /// Reads exactly two bytes into buffer at offset. false means the stream ended. A wrong
        /// version byte throws TcpcsClientException naming both bytes in hex, such as "04-02", and
        /// a buffer with fewer than two bytes from offset throws TcpcsServerException.
        /// </summary>
        private static bool parse_frame_header(Stream s, out byte methodorstatus, byte[] buffer, int offset)
        {
            methodorstatus = 0;

            if (offset + 2 > buffer.Length) throw new TcpcsServerException();

            if (!AppHelpers.read(s, buffer, offset, 2)) return false;

            if (buffer[offset + 0] != _version)
                throw new TcpcsClientException(tcpcs_error_code.invalid_version.ToString() + ":" + BitConverter.ToString(buffer, offset, 2));

            methodorstatus = buffer[offset + 1];

            return true;
        }
        
        public static MemoryStream parse_buffer_stream(byte[] buffer, BufferFrameFlag flags, Stream s, ref MemoryStream msinput, ref MemoryStream msencrypt, ref MemoryStream mscompress)
        {
            TcpConnectionBase.use_stream(ref msinput);

            // A negative length and a short read both return null, so callers can report a read
            // error.
            int length = AppHelpers.read_int32(s);
            if (length < 0) return null;

            msinput.SetLength(0);
            msinput.Position = 0;

            if (!read_into(s, msinput, length, buffer)) return null;

            msinput.Position = 0;

            MemoryStream msoutput = msinput;

            // Encryption is not implemented, so an encrypt flag throws not_support.
            if (flags.HasFlag(BufferFrameFlag.encrypt))
            {
                throw new TcpcsClientException(tcpcs_error_code.not_support);
            }
            
            // Decompressed output goes into mscompress, leaving the raw bytes in msinput; the
            // caller then receives mscompress.
            if (flags.HasFlag(BufferFrameFlag.compress))
            {
                TcpConnectionBase.use_stream(ref mscompress);
                unzip_stream(msoutput, mscompress);

                msoutput = mscompress;
            }

            msoutput.Position = 0;

            return msoutput;
        }

        /// <summary>
        /// Copies length bytes in chunks no larger than buffer; with length 10000 and a 4096-byte
        /// buffer that takes at least three reads. A read returning 0 before then gives false.
        /// </summary>
        private static bool read_into(Stream s, MemoryStream ms, int length, byte[] buffer)
        {
            int remaining = length;
            while (remaining > 0)
            {
                int n = s.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                if (n <= 0) return false;

                ms.Write(buffer, 0, n);
                remaining -= n;
            }

            return true;
        }

        public static void build_request_header(ref MemoryStream ms, byte method)
        {
            ustpcs.build_frame_header(ref ms, method);
        }

        public static void build_response_header(ref MemoryStream ms, bool ok)
        {
            ustpcs.build_frame_header(ref ms, ok ? _successstatus : _failstatus);
        }

        private static void build_frame_header(ref MemoryStream ms, byte methodorstatus)
        {
            TcpConnectionBase.use_stream(ref ms);

            ms.WriteByte(_version);
            ms.WriteByte(methodorstatus);
        }

        /// <summary>
        /// Only compression is applied. The input is rewound first so that the zip takes all of it;
        /// without the compress flag the input stream itself is returned, and an encrypt flag
        /// throws TcpcsServerException.
        /// </summary>
        public static MemoryStream build_buffer_stream(BufferFrameFlag flags, MemoryStream msoutput, ref MemoryStream mscompress, ref MemoryStream msencrypt)
        {
            MemoryStream msinput = msoutput;

            if (flags.HasFlag(BufferFrameFlag.compress))
            {
                msinput.Position = 0;
                TcpConnectionBase.use_stream(ref mscompress);

                zip_stream(msinput, mscompress);
                
                msinput = mscompress;
            }

            if (flags.HasFlag(BufferFrameFlag.encrypt))
            {
                throw new TcpcsServerException();
            }

            return msinput;
        }

        /// <summary>
        /// The first byte must be 0, the fail stream's own format byte. End of stream (-1) and any
        /// other value both give code 1 and a fixed message without reading further.
        /// </summary>
        public static void parse_fail_stream(Stream s, out int code, out string message)
        {
            int version = s.ReadByte();

            if (version == -1)
            {
                code = 1;
                message = "网络已经断开。";
                return;
            }

            if (version != 0)
            {
                code = 1;
                message = "无法识别的协议版本。";                
                return;
            }

            code = AppHelpers.read_int32(s);
            message = AppHelpers.read_string_x4(s);
        }

        /// <summary>
        /// Writes the layout that parse_fail_stream reads: a 0 byte, the int code, then the
        /// message.
        /// </summary>
        public static void build_fail_stream(ref MemoryStream msoutput, int code, string message)
        {
            TcpConnectionBase.use_stream(ref msoutput);

            msoutput.WriteByte(0);

            AppHelpers.write(msoutput, code);
            AppHelpers.write_string_x4(msoutput, message);
        }

        public static void build_fail_stream(ref MemoryStream msoutput, tcpcs_error_code code)
        {
            ustpcs.build_fail_stream(ref msoutput, (int)code, AppHelpers.get_title(code));
        }

        public static void build_fail_stream(ref MemoryStream msoutput, tcpcs_error_code code, string message)
        {
            ustpcs.build_fail_stream(ref msoutput, (int)code, message);
        }

        /// <summary>
        /// Stores msin as a single entry named "0" in a zip protected by the fixed password and
        /// saves it into msout; unzip_stream reads entry 0 back with the same password.
        /// </summary>
        public static void zip_stream(MemoryStream msin, MemoryStream msout)
        {
            using (ZipFile zipfile = new ZipFile())
            {
                zipfile.Password = _compresspassword;
                zipfile.AddEntry("0", msin);
                zipfile.Save(msout);
            }
        }
        
        public static void unzip_stream(MemoryStream msin, MemoryStream msout)
        {
            using (ZipFile zipfile = ZipFile.Read(msin))
            {
                zipfile.Password = _compresspassword;
                
                ZipEntry entry = zipfile[0];
                
                // msout is emptied before extraction so that bytes left over from an earlier,
                // longer body do not trail the result.
                msout.SetLength(0);
                msout.Position = 0;

                entry.Extract(msout);
            }
        }
    }
}
