/*
 * Provides static helpers for a Windows desktop or service program, covering text encoding and
 * hashing, a small HTTP response reader, length-prefixed binary I/O, ARP-based MAC lookup,
 * run-mode detection, service control, IPv4 sockets and guarded worker threads. Most stream
 * helpers are extension methods on Stream, and the string readers are built on an exact-count read
 * that returns false when the stream ends early. The HTTP reader uses the byte-wise line reader to
 * parse headers, so no bytes past the header block are consumed. Several properties compute a
 * value on the first get and cache it in a static field without locking. AppConfig finds its file
 * next to the executable through AppHelpers.executable_path, and xcleaner runs a delegate from its
 * finalizer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace App.Utilities
{
	public static class AppHelpers
	{
		#region http
		public static string base64_encode(string text)
		{
			return base64_encode(text, Encoding.UTF8);
		}

		public static string base64_encode(string text, Encoding encoding)
		{
			return Convert.ToBase64String(encoding.GetBytes(text));
		}

		public static string base64_decode(string text)
		{
			return base64_decode(text, Encoding.UTF8);
		}

		public static string base64_decode(string text, Encoding encoding)
		{
			// Convert.FromBase64String throws FormatException on malformed input, and this
			// overload does not catch it.
			return encoding.GetString(Convert.FromBase64String(text));
		}

		public static void http_write_request(Stream s, string header)
		{
			// The bytes are written as given, so the caller must supply the request line, headers
			// and the closing blank line, each ending in CRLF. Encoding.Default is the system ANSI
			// code page on .NET Framework.
			byte[] to = Encoding.Default.GetBytes(header);
			s.Write(to, 0, to.Length);
		}

		public static int http_read_response(Stream s)
		{
			return http_read_response(s, null);
		}

		/// <summary>
		/// Reads the status line and headers up to the first empty line, and then reads exactly
		/// Content-Length bytes of body. The body goes into sbody when one is given and is
		/// otherwise read and discarded. The return value is 0 if the stream ends before any status
		/// line arrives.
		/// </summary>
		public static int http_read_response(Stream s, Stream sbody)
		{
			int retcode = 0;
			int content_length = 0;

			string line;
			while ((line = read_line(s)) != null) {
				if (line.Length == 0) break;
				if (retcode == 0) {
					// Takes the second space-separated token of the first line, so "HTTP/1.1 404
					// Not Found" gives 404. int.Parse throws if that token is missing or not
					// numeric.
					retcode = int.Parse(line.Split(' ')[1]);
					continue;
				}
				string[] field = line.Split(':');
				// The header name must match "Content-Length" exactly, including case, and every
				// other header is ignored. For example, "Content-Length: 512" splits into
				// "Content-Length" and " 512", and trimming gives 512.
				if (field[0] == "Content-Length") {
					content_length = int.Parse(field[1].Trim());
					continue;
				}
			}
			// With no Content-Length header, nothing after the headers is read, so any body stays
			// in the stream.
			if (content_length > 0) {
				byte[] buffer = new byte[4096];
				int total = 0;
				while (total < content_length) {
					// Asks for no more than the bytes still owed, so the read never goes past the
					// body. For example, 10000 bytes arrive as reads of at most 4096, 4096 and
					// 1808.
					int read = s.Read(buffer, 0, Math.Min(content_length - total, buffer.Length));
					// If the stream ends early, the loop stops and the status code is still
					// returned, with a short body.
					if (read <= 0) break;
					if (sbody != null) sbody.Write(buffer, 0, read);
					total += read;
				}
			}
			return retcode;
		}

		public static int http_read_response(Stream s, out string body)
		{
			MemoryStream ms = new MemoryStream();
			int retcode = http_read_response(s, ms);
			// The body is always decoded as UTF-8, whatever charset the server declared.
			body = Encoding.UTF8.GetString(ms.ToArray());
			return retcode;
		}
		#endregion

		#region util
		/// <summary>
		/// Writes a JPEG of the requested size whatever the destination extension is. If anything
		/// fails, such as a source that is not an image, the original file is copied over the
		/// destination unchanged.
		/// </summary>
		public static void make_image_thumb(string srcimagepath, string dstimagepath, int width, int height)
		{
			try {
				using (Image src_image = Image.FromFile(srcimagepath)) {
					// GetThumbnailImage requires an abort callback. This one always returns false,
					// and IntPtr.Zero is the callback data the API expects.
					Image dst_image = src_image.GetThumbnailImage(width, height, () => { return false; }, IntPtr.Zero);
					dst_image.Save(dstimagepath, System.Drawing.Imaging.ImageFormat.Jpeg);
					dst_image.Dispose();
				}
			} catch {
				File.Copy(srcimagepath, dstimagepath, true);
			}
		}

		public static void copy_stream(Stream src, Stream dst)
		{
			byte[] buffer = new byte[4096];
			int read;
			// Copies until Read returns 0. Neither stream is flushed, rewound or closed.
			while ((read = src.Read(buffer, 0, buffer.Length)) > 0) {
				dst.Write(buffer, 0, read);
			}
		}

		public static string[] read_all_lines(string path, Encoding encoding)
		{
			return File.ReadAllLines(path, encoding);
		}

		public static void zip(string path, Stream s)
		{
			zip(path, s, null);
		}

		public static void zip(string path, Stream s, string password)
		{
			using (Ionic.Zip.ZipFile zipfile = new Ionic.Zip.ZipFile()) {
				// A null password, as passed by the two-argument overload, adds the entries
				// without encryption.
				zipfile.Password = password;
				if (Directory.Exists(path)) {
					zipfile.AddDirectory(path);
				} else {
					// The empty directory name puts a single file at the root of the archive
					// instead of under its original folder path.
					zipfile.AddFile(path, string.Empty);
				}
				zipfile.Save(s);
			}
		}
		#endregion

		#region io
		//
		// wait to completion while the file is in use
		//
		public static void append_bytes_to_file(string path, byte[] buffer)
		{
			// Retries without any delay or limit while the file cannot be opened, for example
			// while another handle holds it. FileShare.None makes each append exclusive.
			while (true) {
				try {
					using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None)) {
						fs.Write(buffer, 0, buffer.Length);
						fs.Close();
						return;
					}
				} catch (DirectoryNotFoundException) {
					throw;
				} catch (IOException) {
				}
			}
		}

		//
		// from Stream ext.
		//
		public static bool read(this Stream s, byte[] buffer)
		{
			return read(s, buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Stream.Read may return fewer bytes than asked, so the loop repeats until count bytes are
		/// in place. It returns false as soon as Read returns 0, which leaves the buffer partly
		/// filled.
		/// </summary>
		public static bool read(this Stream s, byte[] buffer, int offset, int count)
		{
			int total = 0;
			while (total < count) {
				int part = s.Read(buffer, offset + total, count - total);
				if (part == 0)
					return false;
				total += part;
			}
			return true;
		}

		public static short read_int16(this Stream s)
		{
			// The result of read is ignored, so on a short stream the missing bytes stay zero.
			// BitConverter uses the machine's byte order, which is little-endian on x86 and x64,
			// and the same applies to the reads below.
			byte[] b = new byte[2];
			s.read(b);
			return BitConverter.ToInt16(b, 0);
		}

		public static ushort read_uint16(this Stream s)
		{
			byte[] b = new byte[2];
			s.read(b);
			return BitConverter.ToUInt16(b, 0);
		}

		public static int read_int32(this Stream s)
		{
			byte[] b = new byte[4];
			s.read(b);
			return BitConverter.ToInt32(b, 0);
		}

		public static uint read_uint32(this Stream s)
		{
			byte[] b = new byte[4];
			s.read(b);
			return BitConverter.ToUInt32(b, 0);
		}

		public static string read_string_x1(this Stream s)
		{
			return read_string_x1(s, Encoding.UTF8);
		}

		public static string read_string_x1(this Stream s, Encoding encoding)
		{
			// A single length byte allows 0 to 255 bytes of text, and ReadByte's -1 means the
			// stream has already ended.
			int length = s.ReadByte();
			if (length == -1)
				return null;
			byte[] str = new byte[length];
			if (!s.read(str))
				return null;
			return encoding.GetString(str);
		}

		public static string read_string_x2(this Stream s)
		{
			return read_string_x2(s, Encoding.UTF8);
		}

		public static string read_string_x2(this Stream s, Encoding encoding)
		{
			byte[] b = new byte[2];
			if (!s.read(b))
				return null;
			// The two-byte length is unsigned, so it can announce up to 65535 bytes. It is the
			// counterpart of write_string_x2.
			byte[] buffer = new byte[BitConverter.ToUInt16(b, 0)];
			if (!s.read(buffer))
				return null;
			return encoding.GetString(buffer);
		}

		public static string read_string_x4(this Stream s)
		{
			return read_string_x4(s, Encoding.UTF8);
		}

		public static string read_string_x4(this Stream s, Encoding encoding)
		{
			byte[] b = new byte[4];
			if (!s.read(b))
				return null;
			int length = BitConverter.ToInt32(b, 0);
			// A negative length is rejected. The text is copied through a MemoryStream in chunks
			// of at most 4096 bytes, so a large announced length is not allocated all at once.
			if (length < 0)
				return null;
			MemoryStream ms = new MemoryStream();
			if (!s.read(ms, length, null))
				return null;
			// GetBuffer can be longer than the data written, so only the first Length bytes are
			// decoded.
			return encoding.GetString(ms.GetBuffer(), 0, (int)ms.Length);
		}

		public static string read_line(this Stream s)
		{
			return read_line(s, Encoding.UTF8, 4096);
		}

		public static string read_line(this Stream s, Encoding encoding)
		{
			return read_line(s, encoding, 4096);
		}

		/// <summary>
		/// Reads one byte at a time so that nothing after the line ending is consumed. LF ends a
		/// line, and so do CR LF and a CR at the end of the stream. Null is returned only when the
		/// stream is already at its end. A line longer than buffersize bytes is cut off, and the
		/// rest comes back on the next call. For example, the bytes "ab\r\ncd" give "ab" and then
		/// "cd".
		/// </summary>
		public static string read_line(this Stream s, Encoding encoding, int buffersize)
		{
			byte[] line = new byte[buffersize];
			int i = 0;
			while (i < line.Length) {
				int octet = s.ReadByte();
				if (octet == -1) {
					if (i == 0)
						return null;
					break;
				}
				if (octet == 10)
					break;
				// The byte after a CR is read to tell CR LF apart from a lone CR.
				if (octet == 13) {
					octet = s.ReadByte();
					if (octet == -1 || octet == 10)
						break;
					// A lone CR is kept only if there is room for both it and the byte after it.
					// The byte that followed the CR is stored just below either way.
					if (i + 1 < line.Length)
						line[i++] = 13;
				}
				line[i++] = (byte)octet;
			}
			return encoding.GetString(line, 0, i);
		}

		/// <summary>
		/// Copies exactly count bytes from s to d, reusing the caller's buffer when one is given.
		/// It returns false if s ends early, and by then any full chunks have already been written
		/// to d.
		/// </summary>
		public static bool read(this Stream s, Stream d, int count, byte[] buffer)
		{
			if (buffer == null) {
				buffer = new byte[4096];
			}
			int total = 0;
			while (total < count) {
				int part = Math.Min(count - total, buffer.Length);
				if (!s.read(buffer, 0, part))
					return false;
				d.Write(buffer, 0, part);
				total += part;
			}
			return true;
		}

		public static void write(this Stream s, int val)
		{
			// Writes the full 4 bytes in machine byte order, matching read_int32 and the length
			// prefix that read_string_x4 expects.
			byte[] temp = BitConverter.GetBytes(val);
			s.Write(temp, 0, temp.Length);
		}

		public static void write(this Stream s, string str)
		{
			write(s, str, Encoding.UTF8);
		}

		public static void write(this Stream s, string str, Encoding encoding)
		{
			byte[] temp = encoding.GetBytes(str);
			s.Write(temp, 0, temp.Length);
		}

		public static void write(this Stream s, byte[] a)
		{
			s.Write(a, 0, a.Length);
		}

		public static void write(this Stream s, MemoryStream ms)
		{
			// Writes only the Length bytes in use and not the spare capacity of the underlying
			// buffer.
			byte[] a = ms.GetBuffer();
			s.Write(a, 0, (int)ms.Length);
		}

		public static void write_int16(this Stream s, int val)
		{
			// The casts drop the high bits without checking. For example, 70000 written through
			// write_uint16 becomes 4464.
			byte[] temp = BitConverter.GetBytes((short)val);
			s.Write(temp, 0, temp.Length);
		}

		public static void write_uint16(this Stream s, int val)
		{
			byte[] temp = BitConverter.GetBytes((ushort)val);
			s.Write(temp, 0, temp.Length);
		}

		//
		// always write byte length with 1 byte header to stream.
		//
		public static void write_string_x1(this Stream s, string str)
		{
			write_string_x1(s, str, Encoding.UTF8);
		}

		public static void write_string_x1(this Stream s, string str, Encoding encoding)
		{
			byte[] temp = encoding.GetBytes(str);
			// The limit counts encoded bytes, not characters. A character that takes 3 bytes in
			// UTF-8 allows only 85 of them.
			if (temp.Length > 255)
				throw new ArgumentOutOfRangeException("str");
			s.WriteByte((byte)temp.Length);
			s.Write(temp, 0, temp.Length);
		}

		//
		// always write byte length with 2 bytes header to stream.
		//
		public static void write_string_x2(this Stream s, string str)
		{
			write_string_x2(s, str, Encoding.UTF8);
		}

		public static void write_string_x2(this Stream s, string str, Encoding encoding)
		{
			byte[] temp = encoding.GetBytes(str);
			if (temp.Length > 65535)
				throw new ArgumentOutOfRangeException("str");
			write_uint16(s, temp.Length);
			s.Write(temp, 0, temp.Length);
		}

		//
		// always write byte length with 4 bytes header to stream.
		//
		public static void write_string_x4(this Stream s, string str)
		{
			write_string_x4(s, str, Encoding.UTF8);
		}

		public static void write_string_x4(this Stream s, string str, Encoding encoding)
		{
			byte[] temp = encoding.GetBytes(str);
			// The length prefix is the 4-byte int written by write(int), and no size check is
			// made.
			s.write(temp.Length);
			s.Write(temp, 0, temp.Length);
		}
		#endregion

		#region md5
		public static string md5(string text)
		{
			return md5(text, Encoding.UTF8);
		}

		public static string md5(string text, Encoding encoding)
		{
			byte[] data = encoding.GetBytes(text);
			MD5 hash = new MD5CryptoServiceProvider();
			byte[] retval = hash.ComputeHash(data);
			hash.Clear();
			// Produces 32 lowercase hex digits with no separators.
			return BitConverter.ToString(retval).ToLower().Replace("-", "");
		}

		public static string md5_file(string filename)
		{
			MD5 hash = new MD5CryptoServiceProvider();
			byte[] retval;
			using (FileStream fs = File.OpenRead(filename)) {
				byte[] buffer = new byte[4096];
				int read;
				while ((read = fs.Read(buffer, 0, buffer.Length)) > 0) {
					// Feeds the file through the hash in chunks so the file is never held in
					// memory whole. The output buffer argument only receives a copy of the input
					// and is not used.
					hash.TransformBlock(buffer, 0, read, buffer, 0);
				}
				// A final block of zero bytes completes the hash so that hash.Hash can be read.
				hash.TransformFinalBlock(buffer, 0, 0);
				fs.Close();
			}
			retval = hash.Hash;
			hash.Clear();
			return BitConverter.ToString(retval).ToLower().Replace("-", "");
		}
		#endregion

		#region network
		public static string get_host_name()
		{
			return Dns.GetHostName();
		}

		public static byte[] get_mac_bytes()
		{
			byte[] mac = null;
			// Looks up the host's own addresses and keeps the MAC of the last IPv4 address that is
			// not loopback. The result is null if there is no such address.
			IPAddress[] addrs = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
			foreach (IPAddress addr in addrs) {
				if (addr.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(addr)) {
					// omit IPv6
					continue;
				}
				mac = get_mac_bytes(addr.ToString());
			}
			return mac;
		}

		public static byte[] get_mac_bytes(string ip)
		{
			if (String.IsNullOrEmpty(ip)) return null;
			try {
				int macsize = 6;
				byte[] mac = new byte[macsize];
				// inet_addr turns a dotted IPv4 string into the int that SendARP takes, and a
				// source address of 0 lets the system pick the interface.
				SendARP(inet_addr(ip), 0, mac, ref macsize);
				return mac;
			} catch {
				return null;
			}
		}

		[DllImport("Iphlpapi.dll", EntryPoint = "SendARP")]
		private extern static int SendARP(int dest, int host, byte[] mac, ref int length);

		[DllImport("ws2_32.dll", EntryPoint = "inet_addr")]
		private extern static int inet_addr(string ip);

		public static string get_mac_addr()
		{
			byte[] mac = get_mac_bytes();
			// Formats the bytes as uppercase hex pairs joined by dashes, such as
			// "00-1A-2B-3C-4D-5E". An empty string means no MAC was found.
			return (mac == null) ? string.Empty : BitConverter.ToString(mac, 0, mac.Length);
		}

		public static string get_mac_addr(string ip)
		{
			byte[] mac = get_mac_bytes(ip);
			return (mac == null) ? string.Empty : BitConverter.ToString(mac, 0, mac.Length);
		}
		#endregion

		#region parse primary type from string
		public static int parse_int32(string s)
		{
			return parse_int32(s, 0);
		}

		public static int parse_int32(string s, int defval)
		{
			int retval;
			// The default is returned for null, non-numeric or out-of-range text.
			if (int.TryParse(s, out retval)) return retval;
			return defval;
		}
		#endregion

		#region raw print
		public delegate void print_raw_router(string s);

		public static void print_raw(object obj)
		{
			print_raw(obj, 0);
		}

		public static void print_raw(object obj, int level)
		{
			print_raw(obj, level, s => Console.WriteLine(s));
		}

		/// <summary>
		/// Indents two spaces per level and prints each value's runtime type and ToString. Each
		/// array element is printed one level deeper. For example, new int[]{1,2} at level 0 gives
		/// "&lt;System.Int32[]&gt; System.Int32[]", then "  &lt;System.Int32&gt; 1" and "
		/// &lt;System.Int32&gt; 2".
		/// </summary>
		public static void print_raw(object obj, int level, print_raw_router router)
		{
			string space = string.Empty;
			for (int i = 0; i < level; ++i) {
				space += "  ";
			}

			if (obj == null) {
				router(space + "<NULL>");
				return;
			}

			router(string.Format("{0}<{1}> {2}", space, obj.GetType(), obj));

			// recursively print Array
			if (obj is Array) {
				foreach (object item in obj as Array)
					print_raw(item, level + 1, router);
			}
		}
		#endregion
		#region app
		/// <summary>
		/// Zero means the id has not been read yet.
		/// </summary>
		private static int _app_proc_id = 0;
		public static int app_proc_id
		{
			get
			{
				if (_app_proc_id == 0) {
					_app_proc_id = Process.GetCurrentProcess().Id;
				}
				return _app_proc_id;
			}
		}

		private static app_run_type_enum _app_run_type = app_run_type_enum.unknown;
		/// <summary>
		/// Detects the run mode on first use and caches it. A parent process named "services" means
		/// service, an IIS application-domain name means web, a synchronized console reader means
		/// console, and anything else means form. The setter overrides the detection, and setting
		/// unknown makes the next get detect again.
		/// </summary>
		public static app_run_type_enum app_run_type
		{
			get
			{
				if (_app_run_type == app_run_type_enum.unknown) {
					Process parent = Process.GetCurrentProcess().parent();
					if (parent != null && parent.ProcessName == "services") {
						_app_run_type = app_run_type_enum.service;
					} else if (AppDomain.CurrentDomain.FriendlyName.StartsWith("/LM/W3SVC/")) {
						_app_run_type = app_run_type_enum.web;
					} else if (Console.In.ToString() == "System.IO.TextReader+SyncTextReader") {
						_app_run_type = app_run_type_enum.console;
					} else {
						_app_run_type = app_run_type_enum.form;
					}
				}
				return _app_run_type;
			}
			set
			{
				_app_run_type = value;
			}
		}

		public static Process parent(this Process proc)
		{
			try {
				// Any failure, such as missing performance-counter access, is logged through
				// ErrorHandling.save_exception and turned into null.
				return get_parent_process(get_process_instance_name(proc.Id));
			} catch (Exception e) {
				ErrorHandling.save_exception(e, true);
				return null;
			}
		}

		/// <summary>
		/// The "Creating Process ID" counter gives the parent's id. If that parent has already
		/// exited, GetProcessById throws ArgumentException and the result is null.
		/// </summary>
		private static Process get_parent_process(string instance_name)
		{
			if (instance_name == null) return null;
			PerformanceCounter pf = new PerformanceCounter("Process",
				"Creating Process ID", instance_name);
			int pid = (int)pf.NextValue();
			pf.Dispose();
			try {
				return Process.GetProcessById(pid);
			} catch (ArgumentException) {
				return null;
			}
		}

		/// <summary>
		/// Performance-counter instances for processes with the same name are called name, name#1,
		/// name#2 and so on. Each one is probed until its "ID Process" value equals pid. The result
		/// is null if none matches.
		/// </summary>
		private static string get_process_instance_name(int pid)
		{
			string proc_name = Process.GetProcessById(pid).ProcessName;
			Process[] pall = Process.GetProcessesByName(proc_name);
			for (int i = 0; i < pall.Length; ++i) {
				string instance_name = (i == 0) ? proc_name : proc_name + "#" + i;
				PerformanceCounter pf = new PerformanceCounter("Process",
					"ID Process", instance_name);
				int pid2 = (int)pf.NextValue();
				pf.Dispose();
				if (pid2 == pid) return instance_name;
			}
			return null;
		}

		private static string _app_title = null;
		public static string app_title
		{
			get
			{
				// Falls back from the entry assembly's title attribute to its product attribute,
				// and then to the executable's file name without extension. Once computed or set,
				// the value is cached.
				if (_app_title != null) return _app_title;
				Assembly asm = Assembly.GetEntryAssembly();
				AssemblyTitleAttribute title = get_attribute<AssemblyTitleAttribute>(asm, false);
				if (null != title) {
					_app_title = title.Title;
				} else {
					AssemblyProductAttribute product = get_attribute<AssemblyProductAttribute>(asm, false);
					if (null != product) {
						_app_title = product.Product;
					} else {
						_app_title = Path.GetFileNameWithoutExtension(executable_path);
					}
				}

				return _app_title;
			}
			set
			{
				_app_title = value;
			}
		}

		private static string _executable_path = null;
		public static string executable_path
		{
			// full path with filename
			get
			{
				if (_executable_path == null) {
					_executable_path = Application.ExecutablePath;
				}
				return _executable_path;
			}
		}

		// only full path
		public static string application_path
		{
			get
			{
				return Path.GetDirectoryName(executable_path);
			}
		}

		/// <summary>
		/// Check if current application is running as administrator
		/// </summary>
		public static bool is_runas_admin()
		{
			WindowsIdentity identity = WindowsIdentity.GetCurrent();
			WindowsPrincipal principal = new WindowsPrincipal(identity);
			return principal.IsInRole(WindowsBuiltInRole.Administrator);
		}

		/// <summary>
		/// Restart current application as administrator, only can be called from winform
		/// </summary>
		public static void restart_as_admin(string[] args)
		{
			ProcessStartInfo psi = new ProcessStartInfo();
			psi.Verb = "runas";
			psi.FileName = Application.ExecutablePath;
			// Only the first argument is passed to the new instance.
			if (args.Length != 0) psi.Arguments = args[0];
			psi.WorkingDirectory = Environment.CurrentDirectory;
			psi.UseShellExecute = true;
			// The current process keeps running after the elevated copy starts, so closing it is
			// up to the caller.
			try {
				Process.Start(psi);
			} catch (Exception ex) {
				// Any other failure is shown to the user together with the exception's type and
				// message.
				if ((ex is System.ComponentModel.Win32Exception) == false ||
					(ex as System.ComponentModel.Win32Exception).NativeErrorCode != 1223) {
					// 1223: operation was cancelled by user
					MessageBoxHelper.show_error("以管理员身份重启程序失败。{0}{1}", ex.GetType(), ex.Message);
				}
			}
		}
		#endregion

		#region service

		/// <summary>
		/// Get service
		/// </summary>
		/// <param name="name">service name</param>
		/// <returns>
		/// 1. if success, user close ServiceController after used
		/// 2. if fail, return null
		/// </returns>
		public static ServiceController get_service(string name)
		{
			try {
				ServiceController sc = new ServiceController(name);
				sc.ServiceName.Clone(); // the simplest way to throw exception if service is not exist
				return sc;
			} catch (InvalidOperationException) {
				// service is not exist
				return null;
			}
		}

		/// <summary>
		/// Get service status
		/// </summary>
		/// <param name="name">service name</param>
		/// <returns>
		/// 1. if success, return service status
		/// 2. if fail, return 0
		/// </returns>
		public static ServiceControllerStatus get_service_status(string name)
		{
			// Returns 0 when the service is missing. That value is not a defined
			// ServiceControllerStatus member, whose values start at Stopped = 1.
			using (ServiceController sc = get_service(name)) {
				if (sc == null) return 0;
				ServiceControllerStatus status = sc.Status;
				sc.Close();
				sc.Dispose();
				return status;
			}
		}

		public static void service_start(string name)
		{
			using (ServiceController sc = get_service(name)) {
				// A missing service throws here. Start only requests the start and returns without
				// waiting for the Running state.
				if (sc == null) throw new InvalidOperationException();
				sc.Start();
				sc.Close();
			}
		}

		public static void service_stop(string name)
		{
			using (ServiceController sc = get_service(name)) {
				// Like service_start, this throws for a missing service and returns without
				// waiting for the Stopped state.
				if (sc == null) throw new InvalidOperationException();
				sc.Stop();
				sc.Close();
			}
		}

		/// <summary>
		/// Install service by ServiceInstaller
		/// </summary>
		public static void service_install(Installer installer)
		{
			// Supplies an install context with console logging turned off when the caller has not
			// set one.
			if (installer.Context == null) {
				installer.Context = new InstallContext("d:\\aaa", new string[] { "/LogToConsole=false" });
			}
			// The same state dictionary must go to Install, Commit and Rollback so that a rollback
			// can undo what Install recorded. The installer is disposed only when the install
			// succeeds.
			IDictionary state = new Hashtable();
			try {
				installer.Install(state);
				installer.Commit(state);
			} catch {
				installer.Rollback(state);
				throw;
			}
			installer.Dispose();
		}

		/// <summary>
		/// Install service by AssemblyInstaller
		/// </summary>
		public static void service_install(Assembly asm, string[] args)
		{
			// The using block disposes the AssemblyInstaller on both success and failure.
			using (AssemblyInstaller installer = new AssemblyInstaller(asm, args)) {
				IDictionary state = new Hashtable();
				try {
					installer.Install(state);
					installer.Commit(state);
				} catch {
					installer.Rollback(state);
					throw;
				}
			}
		}

		/// <summary>
		/// Uninstall service by ServiceInstaller
		/// </summary>
		public static void service_uninstall(Installer installer)
		{
			// Uninstall has no commit step. A failure rolls back with the same state and rethrows,
			// and the installer is disposed only on success.
			IDictionary state = new Hashtable();
			if (installer.Context == null) {
				installer.Context = new InstallContext();
			}
			try {
				installer.Uninstall(state);
			} catch {
				installer.Rollback(state);
				throw;
			}
			installer.Dispose();
		}

		/// <summary>
		/// Uninstall service by AssemblyInstaller
		/// </summary>
		public static void service_uninstall(Assembly asm, string[] args)
		{
			// Same as the Installer overload, except that the using block disposes the
			// AssemblyInstaller whether or not the uninstall succeeds.
			using (AssemblyInstaller installer = new AssemblyInstaller(asm, args)) {
				IDictionary state = new Hashtable();
				try {
					installer.Uninstall(state);
				} catch {
					installer.Rollback(state);
					throw;
				}
			}
		}
		#endregion

		#region net Socket
		public static Socket create_tcp_socket()
		{
			return new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		}

		/// <summary>
		/// create a socket with ip address family and connect to the specified target
		/// </summary>
		/// <param name="ep">the target endpoint to connect</param>
		public static Socket create_tcp_socket(EndPoint ep)
		{
			// On a failed connect, the socket is closed before the exception is rethrown, so the
			// handle is not left open.
			Socket socket = create_tcp_socket();
			try {
				socket.Connect(ep);
			} catch {
				socket.Close();
				throw;
			}
			return socket;
		}

		public static Socket create_udp_socket()
		{
			return new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		}

		/// <summary>
		/// close and dispose socket
		/// </summary>
		/// <param name="socket">socket to be closed and disposed</param>
		public static void close_socket(Socket socket)
		{
			close_socket(socket, false);
		}

		/// <summary>
		/// close and dispose socket
		/// </summary>
		/// <param name="socket">socket to be closed and disposed</param>
		/// <param name="listen">if it is a socket is not used to listen, or need ensure buffer is empty</param>
		public static void close_socket(Socket socket, bool listen)
		{
			// Listening sockets skip Shutdown because Shutdown throws SocketException on a socket
			// that is not connected.
			if (!listen) {
				socket.Shutdown(SocketShutdown.Both);
			}
			socket.Close();
		}

		public static IPEndPoint create_ipendpoint(string iporhost, int port)
		{
			// omit IPv6 where the host has an IPv4 address: the sockets here are IPv4
			IPAddress[] addrs = Dns.GetHostEntry(iporhost).AddressList;
			// Picks the first IPv4 address and otherwise the first address of any family. An empty
			// address list makes addrs[0] throw IndexOutOfRangeException.
			return new IPEndPoint(Array.Find(addrs, addr => addr.AddressFamily == AddressFamily.InterNetwork) ?? addrs[0], port);
		}

		public static NetworkStream create_socket_stream(IPEndPoint ep)
		{
			Socket socket = create_tcp_socket(ep);
			// Passing true makes the stream own the socket, so closing the stream also closes the
			// connection.
			NetworkStream ns = new NetworkStream(socket, true);
			return ns;
		}
		#endregion

		#region string ext
		//
		// value extension methods for 'this' argument
		//
		public static bool regex_match(string input, string pattern)
		{
			return Regex.IsMatch(input, pattern);
		}

		public static bool regex_match(string input, string pattern, RegexOptions options)
		{
			return Regex.IsMatch(input, pattern, options);
		}

		public static string encode_single_line_string(string text)
		{
			StringBuilder sb = new StringBuilder(text);
			// Only tab, CR and LF are escaped, and any backslashes already in the text are left as
			// they are.
			sb.Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
			return sb.ToString();
		}

		public static string json_encode_string(string text)
		{
			StringBuilder sb = new StringBuilder(text);
			// Backslashes are doubled first so that the backslashes added by the later
			// replacements are not doubled again. For example, a tab becomes \t and not \\t. Other
			// control characters are not escaped.
			sb.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").
				Replace("\n", "\\n").Replace("\"", "\\\"");
			return sb.ToString();
		}

		public static bool is_match(this string s, string pattern)
		{
			return Regex.IsMatch(s, pattern);
		}

		public static bool is_match(this string s, string pattern, RegexOptions options)
		{
			return Regex.IsMatch(s, pattern, options);
		}

		public static string left(this string s, int len)
		{
			// A string shorter than len comes back whole, and the same holds for right.
			if (s.Length > len) return s.Substring(0, len);
			return s;
		}

		public static string right(this string s, int len)
		{
			if (s.Length > len) return s.Substring(s.Length - len);
			return s;
		}
		#endregion
		#region util thread
		// handler exception to show dialog
		public delegate void start_thread_exception_handler(Exception e);

		public static void start_thread(ThreadStart start)
		{
			start_thread(start, e => show_exception(e));
		}

		public static void start_thread(ThreadStart start,
			start_thread_exception_handler handler)
		{
			// The new thread is a foreground thread, so it keeps the process alive until it
			// finishes. Any exception is passed to the handler on that thread instead of ending
			// the process.
			new System.Threading.Thread(() => {
				try {
					start();
				} catch (Exception e) {
					handler(e);
				}
			}).Start();
		}

		public static void start_thread(ParameterizedThreadStart start, object state)
		{
			start_thread(start, state, e => show_exception(e));
		}

		public static void start_thread(ParameterizedThreadStart start, object state,
			start_thread_exception_handler handler)
		{
			new System.Threading.Thread((s) => {
				try {
					start(s);
				} catch (Exception e) {
					handler(e);
				}
			}).Start(state);
		}

		private static void show_exception(Exception e)
		{
			// The dialog shows the exception's message, type and stack trace, and it is raised
			// from the worker thread that failed.
			MessageBoxHelper.show_error("Message: " + e.Message + NewLine +
				"Type: " + e.GetType() + NewLine + e.StackTrace);
		}
		#endregion
		#region object
		public static readonly string NewLine = Environment.NewLine;

		// if result is null, return string.Empty
		public static string as_string(object result)
		{
			// DBNull is treated like null so that database results map to an empty string.
			if ((result == null) || (result is DBNull)) return string.Empty;
			if (result is string) return result as string;
			return result.ToString();
		}

		// if result is null, return 0
		public static int as_int32(object result)
		{
			if ((result == null) || (result is DBNull)) return 0;
			if (result is int) return (int)result;
			if (result is byte) return (byte)result;
			if (result is sbyte) return (sbyte)result;
			if (result is short) return (short)result;
			if (result is ushort) return (ushort)result;
			// These casts keep only the low 32 bits without checking. For example, the long
			// 4294967297 becomes 1.
			if (result is uint) return (int)(uint)result;
			if (result is long) return (int)(long)result;
			if (result is ulong) return (int)(ulong)result;
			if (result is char) return (char)result;
			// Any other type goes through its ToString and parse_int32, so a double 3.5 gives 0.
			return parse_int32(result.ToString());
		}

		public static string get_object_text(object obj)
		{
			if (obj == null) return "[NULL]";
			return new StringBuilder().AppendFormat("[{0}] {1}", obj.GetType(), obj).ToString();
		}
		#endregion
		#region misc
		public static void app_set_styles()
		{
			try {
				// SetCompatibleTextRenderingDefault throws InvalidOperationException once a window
				// exists, and that error is ignored here.
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
			} catch {
			}
		}
		#endregion
		#region provide coding habit
		/// <summary>
		/// Compares every pair of elements and returns true on the first one where Equals holds.
		/// </summary>
		public static bool has_one_of(this Array mine, Array target)
		{
			foreach (object a in mine) {
				foreach (object b in target) {
					if (a.Equals(b)) return true;
				}
			}
			return false;
		}

		public static T[] sub_array<T>(this T[] array, int offset)
		{
			return sub_array<T>(array, offset, -1);
		}

		public static T[] sub_array<T>(this T[] array, int offset, int count)
		{
			// A count of -1 means up to the end, and any other count is cut to what remains. For
			// example, length 10, offset 7 and count 5 give 3 elements.
			T[] retval = new T[count == -1 ? array.Length - offset : Math.Min(count, array.Length - offset)];
			Array.Copy(array, offset, retval, 0, retval.Length);
			return retval;
		}

		public static T get_attribute<T>(Type type, bool inherit) where T : Attribute
		{
			object[] objs = type.GetCustomAttributes(typeof(T), inherit);
			if (objs.Length > 0)
				return objs[0] as T;
			return null;
		}

		public static T get_attribute<T>(MethodInfo mi, bool inherit) where T : Attribute
		{
			object[] objs = mi.GetCustomAttributes(typeof(T), inherit);
			if (objs.Length > 0)
				return objs[0] as T;
			return null;
		}

		public static T get_attribute<T>(Assembly asm, bool inherit) where T : Attribute
		{
			object[] objs = asm.GetCustomAttributes(typeof(T), inherit);
			if (objs.Length > 0)
				return objs[0] as T;
			return null;
		}

		public static T get_attribute<T>(PropertyInfo pi, bool inherit) where T : Attribute
		{
			object[] objs = pi.GetCustomAttributes(typeof(T), inherit);
			if (objs.Length > 0)
				return objs[0] as T;
			return null;
		}

		/// <summary>
		/// Returns the TitleAttribute text of the enum member, or the member name if it has none. A
		/// combined flags value such as "A, B" matches no member, so its name string is returned as
		/// is.
		/// </summary>
		public static string get_title(this Enum e)
		{
			string name = e.ToString();
			MemberInfo[] mis = e.GetType().GetMember(name);
			object[] titles = (mis.Length == 0) ? new object[0] :
				mis[0].GetCustomAttributes(typeof(TitleAttribute), false);
			if (titles.Length > 0) {
				return (titles[0] as TitleAttribute).Title;
			}
			return name;
		}
		#endregion
	}

	public class TitleAttribute : Attribute
	{
		public String Title { get; set; }

		public TitleAttribute(string title)
		{
			this.Title = title;
		}
	}

	/// <summary>
	/// Holds name=value settings read once from a text file, with typed getters that fall back to
	/// defaults.
	/// </summary>
	public class AppConfig
	{
		const string file_ext_name = ".cfg";
		private static AppConfig _default_cfg = null;

		/// <summary>
		/// Built on first use from the executable's path with the extension changed, so tool.exe
		/// reads tool.cfg. A missing file gives an empty configuration.
		/// </summary>
		public static AppConfig Default
		{
			get
			{
				if (_default_cfg == null) {
					string cfg = Path.ChangeExtension(AppHelpers.executable_path, file_ext_name);
					_default_cfg = new AppConfig(cfg);
				}
				return _default_cfg;
			}
		}

		private Dictionary<string, string> _dic = null;

		public AppConfig(string cfgfilename)
		{
			_dic = new Dictionary<string, string>();
			load(cfgfilename);
		}

		public string GetString(string name)
		{
			if (_dic.ContainsKey(name)) return _dic[name];
			return string.Empty;
		}

		public string GetString(string name, string defval)
		{
			string retval = GetString(name);
			// A key that is present but has an empty value is treated the same as a missing one.
			if (retval == string.Empty) return defval;
			return retval;
		}

		public int GetInt32(string name)
		{
			string retval = GetString(name);
			// -1 stands for both a missing key and a non-numeric value, so a stored -1 also yields
			// defval in the overload below.
			return AppHelpers.parse_int32(retval, -1);
		}

		public int GetInt32(string name, int defval)
		{
			int retval = GetInt32(name);
			if (retval == -1) return defval;
			return retval;
		}

		/// <summary>
		/// Empty lines are skipped, and a line is split at its first '=', so a value may itself
		/// contain '='. Names and values are trimmed, and a later duplicate replaces an earlier
		/// one. A line with no '=' or ending in '=' discards every setting and shows a warning that
		/// gives its 1-based line number.
		/// </summary>
		private void load(string cfgfilename)
		{
			_dic.Clear();
			if (!File.Exists(cfgfilename)) return;

			// Encoding.Default reads the file in the system ANSI code page and not in UTF-8.
			string[] lines = AppHelpers.read_all_lines(cfgfilename, Encoding.Default);
			for (int i = 0; i < lines.Length; ++i) {
				string line = lines[i];
				if (line.Length == 0)
					continue;
				int pos = line.IndexOf('=');
				if (pos == -1 || pos == line.Length - 1) {
					// omit the values before the error for developer knows the error is comiing from.
					_dic.Clear();
					MessageBoxHelper.show_warn("配置文件(cfg)第" + (i + 1) + "行有错误。所有配置不会生效。");
					return;
				}
				string name = line.Substring(0, pos).Trim();
				string value = line.Substring(pos + 1).Trim();
				_dic[name] = value;
			}
		}
	}

	/// <summary>
	/// Runs a delegate when the garbage collector finalizes the instance. The delegate therefore
	/// runs on the finalizer thread, at a time the runtime chooses, after the last reference to the
	/// object returned by memo is dropped.
	/// </summary>
	public class xcleaner
	{
		public delegate void cleaner_delegate();
		cleaner_delegate _d;

		protected xcleaner(cleaner_delegate d)
		{
			_d = d;
		}

		~xcleaner()
		{
			_d();
		}

		public static xcleaner memo(cleaner_delegate d)
		{
			return new xcleaner(d);
		}
	}
}
