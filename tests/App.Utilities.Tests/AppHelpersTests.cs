/*
 * xUnit tests for the AppHelpers static helpers and the stream extension methods of App.Utilities.
 * They cover text encodings and hashes, HTTP text over streams, image thumbnails, zip archives
 * read back with Ionic.Zip, binary and line stream I/O, value parsing, facts about the running
 * program, sockets, and background threads. Each test that touches files works in its own new
 * folder from temp_dir. Parallel test runs are turned off for the whole assembly. Tests here and
 * in the other classes change shared static state such as app_run_type, app_title, Console.Out and
 * the Log handlers, so they must not run at the same time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Utilities;
using Ionic.Zip;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AppHelpersTests
{
    /// <summary>
    /// The folder is named by a GUID with no dashes, so each call gets a folder that no other test
    /// uses.
    /// </summary>
    private static string temp_dir()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void text_encodings_round_trip_and_hash()
    {
        // The round trip keeps the Chinese characters, and "abc" encodes to YWJj, its three ASCII
        // bytes. Together these rule out UTF-16, which would give a longer string for "abc".
        Assert.Equal("中文 text", AppHelpers.base64_decode(AppHelpers.base64_encode("中文 text")));
        Assert.Equal("YWJj", AppHelpers.base64_encode("abc"));
        // md5 gives 32 lowercase hex digits. md5_file over a file holding the same ASCII bytes
        // must give the same digest.
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", AppHelpers.md5("abc"));

        string file = Path.Combine(temp_dir(), "abc.txt");
        File.WriteAllText(file, "abc");
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", AppHelpers.md5_file(file));

        // json_encode_string turns a quote, a backslash, a tab, CR and LF each into a backslash
        // sequence.
        Assert.Equal("a\\\"b\\\\c\\t\\r\\n", AppHelpers.json_encode_string("a\"b\\c\t\r\n"));
        // Here tab, CR and LF are escaped, but the trailing single backslash comes out single,
        // unlike in json_encode_string.
        Assert.Equal("a\\tb\\r\\n\\", AppHelpers.encode_single_line_string("a\tb\r\n\\"));
    }

    [Fact]
    public void http_response_gives_status_and_content_length_body()
    {
        MemoryStream request = new MemoryStream();
        // http_write_request writes the request text as its ASCII bytes, with nothing added.
        AppHelpers.http_write_request(request, "GET / HTTP/1.0\r\n\r\n");
        Assert.Equal("GET / HTTP/1.0\r\n\r\n", Encoding.ASCII.GetString(request.ToArray()));

        // The body has more bytes than Content-Length says. The test shows that only 5 bytes are
        // read ("hello") and that the status number comes from the status line.
        byte[] response = Encoding.UTF8.GetBytes("HTTP/1.1 404 Not Found\r\nServer: x\r\nContent-Length: 5\r\n\r\nhello, and more");
        string body;
        Assert.Equal(404, AppHelpers.http_read_response(new MemoryStream(response), out body));
        Assert.Equal("hello", body);

        // The overload without an out body still returns the status code.
        Assert.Equal(404, AppHelpers.http_read_response(new MemoryStream(response)));
    }

    [Fact]
    public void image_thumb_is_a_jpeg_of_the_given_size()
    {
        string dir = temp_dir();
        string src = Path.Combine(dir, "src.png");
        string dst = Path.Combine(dir, "dst.jpg");
        using (Bitmap bmp = new Bitmap(40, 30))
        {
            bmp.Save(src, ImageFormat.Png);
        }

        // A blank 40x30 PNG is scaled to 20x15. The output must be a JPEG even though the source
        // was a PNG.
        AppHelpers.make_image_thumb(src, dst, 20, 15);

        using (Image thumb = Image.FromFile(dst))
        {
            Assert.Equal(ImageFormat.Jpeg, thumb.RawFormat);
            Assert.Equal(new Size(20, 15), thumb.Size);
        }
    }

    [Fact]
    public void image_thumb_of_no_image_copies_the_file()
    {
        string dir = temp_dir();
        string src = Path.Combine(dir, "src.txt");
        string dst = Path.Combine(dir, "dst.jpg");
        // dst already exists with other text. This shows that when the source is not an image,
        // make_image_thumb overwrites dst with an unchanged copy of the source.
        File.WriteAllText(dst, "old");
        File.WriteAllText(src, "no image");

        AppHelpers.make_image_thumb(src, dst, 20, 15);

        Assert.Equal("no image", File.ReadAllText(dst));
    }

    [Fact]
    public void zip_of_a_folder_holds_its_files()
    {
        string dir = temp_dir();
        File.WriteAllText(Path.Combine(dir, "a.txt"), "first");
        File.WriteAllText(Path.Combine(dir, "b.txt"), "second");

        MemoryStream ms = new MemoryStream();
        // Zipping a folder stores its files under their bare names, with no folder prefix. The
        // names are sorted before comparing because the test does not fix entry order.
        AppHelpers.zip(dir, ms);

        // The stream is rewound before ZipFile.Read, because writing left its position after the
        // archive.
        ms.Position = 0;
        using (ZipFile zipfile = ZipFile.Read(ms))
        {
            Assert.Equal(new[] { "a.txt", "b.txt" }, zipfile.EntryFileNames.OrderBy(n => n));
            foreach (var pair in new[] { new[] { "a.txt", "first" }, new[] { "b.txt", "second" } })
            {
                MemoryStream content = new MemoryStream();
                zipfile[pair[0]].Extract(content);
                Assert.Equal(pair[1], Encoding.UTF8.GetString(content.ToArray()));
            }
        }
    }

    [Fact]
    public void zip_of_a_file_with_password_needs_that_password()
    {
        string file = Path.Combine(temp_dir(), "secret.txt");
        File.WriteAllText(file, "secret text");

        MemoryStream ms = new MemoryStream();
        AppHelpers.zip(file, ms, "pass");
        // CanWrite still being true shows that zip leaves the caller's stream open.
        Assert.True(ms.CanWrite);

        ms.Position = 0;
        using (ZipFile zipfile = ZipFile.Read(ms))
        {
            MemoryStream content = new MemoryStream();
            zipfile["secret.txt"].ExtractWithPassword(content, "pass");
            Assert.Equal("secret text", Encoding.UTF8.GetString(content.ToArray()));

            // Ionic.Zip rejects the wrong password with BadPasswordException.
            Assert.Throws<BadPasswordException>(() => zipfile["secret.txt"].ExtractWithPassword(new MemoryStream(), "wrong"));
        }
    }

    [Fact]
    public void stream_values_read_back_as_written()
    {
        MemoryStream ms = new MemoryStream();
        ms.write_int16(-2);
        ms.write_uint16(65535);
        // write(-3) and write(7) go through the int overload, and they are read back as int32 and
        // uint32. Values must be read in the same order and widths they were written.
        ms.write(-3);
        ms.write(7);
        ms.write_string_x1("一");
        ms.write_string_x2("two");
        ms.write_string_x4("four");
        ms.write("a\nb\r\nc\rd");

        ms.Position = 0;
        Assert.Equal(-2, ms.read_int16());
        Assert.Equal(65535, ms.read_uint16());
        Assert.Equal(-3, ms.read_int32());
        Assert.Equal(7u, ms.read_uint32());
        // The x1, x2 and x4 string forms each read back only with their matching reader. The
        // non-ASCII "一" survives the x1 form.
        Assert.Equal("一", ms.read_string_x1());
        Assert.Equal("two", ms.read_string_x2());
        Assert.Equal("four", ms.read_string_x4());
        // read_line splits at LF and drops the CR of a CR LF pair. A lone CR stays inside the line
        // ("c\rd"), and the last text is returned even without a newline after it.
        Assert.Equal("a", ms.read_line());
        Assert.Equal("b", ms.read_line());
        Assert.Equal("c\rd", ms.read_line());
        // At the end of the stream, read_line and read_string_x1 both return null rather than
        // throwing.
        Assert.Null(ms.read_line());
        Assert.Null(ms.read_string_x1());

        // A 256-character string is too long for the x1 form and is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => ms.write_string_x1(new string('x', 256)));
    }

    [Fact]
    public void stream_copies_and_files()
    {
        MemoryStream src = new MemoryStream(Encoding.ASCII.GetBytes("0123456789"));
        MemoryStream part = new MemoryStream();
        // read copies exactly 4 bytes through a 3-byte buffer, so it needs more than one chunk,
        // and returns true. Only 6 bytes are left afterward, so asking for 7 returns false, here
        // with a null buffer.
        Assert.True(src.read(part, 4, new byte[3]));
        Assert.Equal("0123", Encoding.ASCII.GetString(part.ToArray()));
        Assert.False(src.read(part, 7, null));

        MemoryStream all = new MemoryStream();
        src.Position = 0;
        AppHelpers.copy_stream(src, all);
        MemoryStream dst = new MemoryStream();
        dst.write(all);
        Assert.Equal("0123456789", Encoding.ASCII.GetString(dst.ToArray()));

        string file = Path.Combine(temp_dir(), "lines.txt");
        // The first call creates the file and the second one appends. read_all_lines then splits
        // the UTF-8 text into its two lines.
        AppHelpers.append_bytes_to_file(file, Encoding.UTF8.GetBytes("one\n"));
        AppHelpers.append_bytes_to_file(file, Encoding.UTF8.GetBytes("二\n"));
        Assert.Equal(new[] { "one", "二" }, AppHelpers.read_all_lines(file, Encoding.UTF8));

        string missing = Path.Combine(temp_dir(), "none", "lines.txt");
        // The parent folder does not exist, so the append must fail with
        // DirectoryNotFoundException rather than create it. Running it on a task with a 5-second
        // wait makes a call that never returns fail the test instead of stalling the run.
        Task<Exception> append = Task.Run(() => Record.Exception(() => AppHelpers.append_bytes_to_file(missing, new byte[1])));
        Assert.True(append.Wait(5000));
        Assert.IsType<DirectoryNotFoundException>(append.Result);
    }

    /// <summary>
    /// The enum itself and its member first carry a title, but second does not. This lets the test
    /// check both the attribute lookup and get_title's fallback to the member name.
    /// </summary>
    [Title("titled")]
    private enum titled
    {
        [Title("第一")]
        first,
        second,
    }

    [Fact]
    public void value_and_array_helpers()
    {
        Assert.Equal(12, AppHelpers.parse_int32("12"));
        // Text that is not a number gives 0, or the given default when one is passed.
        Assert.Equal(0, AppHelpers.parse_int32("x"));
        Assert.Equal(7, AppHelpers.parse_int32("x", 7));

        // DBNull reads as an empty string. For as_int32, null gives 0, a long is narrowed, a char
        // gives its code ('A' is 65) and a string is parsed.
        Assert.Equal(string.Empty, AppHelpers.as_string(DBNull.Value));
        Assert.Equal("5", AppHelpers.as_string(5));
        Assert.Equal(0, AppHelpers.as_int32(null));
        Assert.Equal(5, AppHelpers.as_int32(5L));
        Assert.Equal(65, AppHelpers.as_int32('A'));
        Assert.Equal(9, AppHelpers.as_int32("9"));

        // get_object_text writes null as [NULL] and any other value as its full type name in
        // brackets, followed by the value.
        Assert.Equal("[NULL]", AppHelpers.get_object_text(null));
        Assert.Equal("[System.Int32] 5", AppHelpers.get_object_text(5));

        List<string> lines = new List<string>();
        // print_raw writes one line per node through the callback, starting at depth 0. Children
        // are indented two more spaces, each line shows the type in angle brackets and then the
        // value, and a null element shows as <NULL>.
        AppHelpers.print_raw(new object[] { 1, null }, 0, s => lines.Add(s));
        Assert.Equal(new[] { "<System.Object[]> System.Object[]", "  <System.Int32> 1", "  <NULL>" }, lines);

        Assert.Equal("ab", "abc".left(2));
        Assert.Equal("bc", "abc".right(2));
        // right on a string shorter than the count returns the whole string.
        Assert.Equal("abc", "abc".right(5));
        Assert.True("abc".is_match("^a.c$"));
        Assert.False(AppHelpers.regex_match("abc", "^b"));

        // has_one_of is true when the two arrays share any element.
        Assert.True(new[] { 1, 2 }.has_one_of(new[] { 3, 2 }));
        Assert.False(new[] { 1, 2 }.has_one_of(new[] { 3 }));
        // sub_array runs from the start index to the end, or takes the given count. The count is
        // cut at the array's end: start 2 with count 5 on three items gives only { 3 }.
        Assert.Equal(new[] { 2, 3 }, new[] { 1, 2, 3 }.sub_array(1));
        Assert.Equal(new[] { 2 }, new[] { 1, 2, 3 }.sub_array(1, 1));
        Assert.Equal(new[] { 3 }, new[] { 1, 2, 3 }.sub_array(2, 5));

        Assert.Equal("titled", AppHelpers.get_attribute<TitleAttribute>(typeof(titled), false).Title);
        // A type without the attribute gives null.
        Assert.Null(AppHelpers.get_attribute<TitleAttribute>(typeof(AppHelpersTests), false));
        Assert.Equal("第一", titled.first.get_title());
        Assert.Equal("second", titled.second.get_title());
    }

    [Fact]
    public void application_facts_of_the_running_program()
    {
        // app_proc_id is the id of the current process.
        Assert.Equal(Process.GetCurrentProcess().Id, AppHelpers.app_proc_id);

        AppHelpers.app_run_type = app_run_type_enum.console;
        Assert.Equal(app_run_type_enum.console, AppHelpers.app_run_type);

        Assert.True(File.Exists(AppHelpers.executable_path));
        // application_path is the folder holding executable_path.
        Assert.Equal(Path.GetDirectoryName(AppHelpers.executable_path), AppHelpers.application_path);

        AssemblyTitleAttribute title = Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyTitleAttribute>();
        // Until it is set, app_title is the entry assembly's AssemblyTitle. Setting it replaces
        // what the getter returns.
        Assert.Equal(title.Title, AppHelpers.app_title);
        AppHelpers.app_title = "set title";
        Assert.Equal("set title", AppHelpers.app_title);
        AppHelpers.app_title = null;
    }

    [Fact]
    public void socket_stream_reaches_a_local_listener()
    {
        // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        try
        {
            IPEndPoint ep = AppHelpers.create_ipendpoint("127.0.0.1", port);
            // create_socket_stream connects before AcceptSocket runs, so the connection waits in
            // the listener's backlog until it is accepted.
            using (NetworkStream ns = AppHelpers.create_socket_stream(ep))
            using (Socket accepted = listener.AcceptSocket())
            {
                ns.write_string_x1("ping");
                Assert.Equal("ping", new NetworkStream(accepted).read_string_x1());
            }

            // create_tcp_socket returns a socket that is already connected.
            Socket socket = AppHelpers.create_tcp_socket(ep);
            Assert.True(socket.Connected);
            AppHelpers.close_socket(socket);

            Socket udp = AppHelpers.create_udp_socket();
            // create_udp_socket gives a datagram socket.
            Assert.Equal(SocketType.Dgram, udp.SocketType);
            AppHelpers.close_socket(udp, true);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void thread_exception_goes_to_the_handler()
    {
        Exception caught = null;
        ManualResetEvent done = new ManualResetEvent(false);
        // start_thread runs the action on another thread and passes any exception it throws to the
        // handler. The event lets the test wait up to 5 seconds for that to happen.
        AppHelpers.start_thread(() => { throw new InvalidOperationException("one"); }, e => { caught = e; done.Set(); });
        Assert.True(done.WaitOne(5000));
        Assert.Equal("one", caught.Message);

        // The event is reset so that the second wait needs a new Set from the second thread.
        done.Reset();
        // This overload passes its state object ("two") to the action as its argument.
        AppHelpers.start_thread(s => { throw new InvalidOperationException((string)s); }, "two", e => { caught = e; done.Set(); });
        Assert.True(done.WaitOne(5000));
        Assert.Equal("two", caught.Message);
    }
}
