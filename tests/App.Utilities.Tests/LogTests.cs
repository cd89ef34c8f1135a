/*
 * Tests for Log, DebugTrace, ErrorHandling and NetLog. capture hooks Log.on_write around an action
 * and collects each written line with its level. wait_for_file polls for files that are written in
 * the background into the logs folder beside the executable. One test compiles and runs a separate
 * program to check crash saving in another process. The netlog tests open real local TCP ports
 * within the ranges NetLog defines.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using App.Utilities;
using Microsoft.CSharp;
using Xunit;

public class LogTests
{
    /// <summary>
    /// The file log and the .xerr exception files are expected in this folder.
    /// </summary>
    private static string logs_path = Path.Combine(AppHelpers.application_path, "logs");

    private static List<xlogwriteeventargs> capture(Action action)
    {
        List<xlogwriteeventargs> lines = new List<xlogwriteeventargs>();
        // Only the level and text are copied into a new args object. The list is locked so that
        // events raised on other threads do not race each other.
        EventHandler<xlogwriteeventargs> handler = (s, ea) => { lock (lines) lines.Add(new xlogwriteeventargs(ea.level, ea.text)); };
        Log.on_write += handler;
        try
        {
            action();
        }
        finally
        {
            // The handler is always removed, even if the action throws, so later tests do not feed
            // this list.
            Log.on_write -= handler;
        }
        return lines;
    }

    private static string wait_for_file(string path)
    {
        // The loop waits up to 100 × 50 ms for the file to appear, then 100 ms more so a write in
        // progress can finish before the read.
        for (int i = 0; i < 100 && !File.Exists(path); ++i) Thread.Sleep(50);
        Thread.Sleep(100);
        return File.ReadAllText(path);
    }

    [Fact]
    public void file_log_holds_the_levels_in_the_mask_only()
    {
        // The log file is named from the executable name, the day as yyMMdd and the process id.
        string path = Path.Combine(logs_path, string.Format("{0}-{1}-{2}.log",
            Path.GetFileNameWithoutExtension(AppHelpers.executable_path), DateTime.Now.ToString("yyMMdd"), AppHelpers.app_proc_id));
        // The random mark picks this test's lines out of a file that other tests also write to.
        string mark = Guid.NewGuid().ToString("N");

        // get_least_flags(warn) gives warn and every more severe level. Debug (the level of write
        // without one) and notice are therefore dropped, while warn and emerg are kept.
        Log.enable_file_log(Log.get_least_flags(xloglevel.warn));
        try
        {
            Log.write("{0} debug", mark);
            Log.write(xloglevel.notice, mark + " notice");
            Log.write(xloglevel.warn, "{0} warn", mark);
            Log.write(xloglevel.emerg, mark + " emerg");
        }
        finally
        {
            // none turns the file log off again, so the "after" line must not reach the file.
            Log.enable_file_log(xloglevel.none);
        }
        Log.write(xloglevel.error, mark + " after");

        string[] lines = File.ReadAllLines(path).Where(l => l.Contains(mark)).ToArray();
        Assert.Equal(2, lines.Length);
        // A line is the level letter, the time as HH:mm:ss.fff, a three-digit field and then the
        // text.
        Assert.Matches("^W \\d\\d:\\d\\d:\\d\\d\\.\\d{3} \\d{3} " + mark + " warn$", lines[0]);
        Assert.StartsWith("G ", lines[1]);
    }

    [Fact]
    public void console_log_writes_in_console_run_type_only()
    {
        TextWriter stdout = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // In form run type, nothing goes to the console even with every level enabled.
            AppHelpers.app_run_type = app_run_type_enum.form;
            Log.enable_console_log(xloglevel.all);
            Log.write(xloglevel.error, "in form");

            AppHelpers.app_run_type = app_run_type_enum.console;
            // In console run type only the error level is enabled, so the info line is filtered
            // out. Exactly one line is expected.
            Log.enable_console_log(xloglevel.error);
            Log.write(xloglevel.error, "in console");
            Log.write(xloglevel.info, "not in mask");
        }
        finally
        {
            Log.enable_console_log(xloglevel.none);
            Console.SetOut(stdout);
        }
        string text = output.ToString();
        Assert.Matches("^E .* in console\\r?\\n$", text);
    }

    [Fact]
    public void level_helpers()
    {
        Assert.Equal('D', Log.get_level_char(xloglevel.debug));
        Assert.Equal('E', Log.get_level_char(xloglevel.error));
        Assert.Equal('G', Log.get_level_char(xloglevel.emerg));

        // The indexes run from debug at 0 to emerg at 7, and none gives -1.
        Assert.Equal(0, Log.get_level_index(xloglevel.debug));
        Assert.Equal(3, Log.get_level_index(xloglevel.warn));
        Assert.Equal(7, Log.get_level_index(xloglevel.emerg));
        Assert.Equal(-1, Log.get_level_index(xloglevel.none));

        Assert.Equal(xloglevel.all, Log.get_least_flags(xloglevel.debug));
        // get_least_flags(level) gives that level ORed with every higher one. Debug therefore
        // gives all, and emerg gives only itself.
        Assert.Equal(xloglevel.crit | xloglevel.alert | xloglevel.emerg, Log.get_least_flags(xloglevel.crit));
        Assert.Equal(xloglevel.emerg, Log.get_least_flags(xloglevel.emerg));
    }

    [Fact]
    public void timing_blocks_write_to_the_log()
    {
        // Timing with text but no open block throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => DebugTrace.Timing("no block"));

        List<xlogwriteeventargs> lines = capture(() =>
        {
            // The first call opens block "outer" at notice level. The inner block opened with true
            // still writes at notice, as the last assert checks. Timing() closes the innermost
            // block with "<<" and its elapsed number, and a text call inside a block writes a "--"
            // step line with the elapsed number.
            DebugTrace.Timing("outer", xloglevel.notice);
            DebugTrace.Timing("inner", true);
            DebugTrace.Timing();
            DebugTrace.Timing("step {0}", 1);
            DebugTrace.Timing();
        });

        // The first two fields of each line are removed before comparing; the second of them is
        // numeric.
        string[] texts = lines.Select(l => Regex.Replace(l.text, "^\\S+ \\d+ ", "")).ToArray();
        Assert.Equal(5, texts.Length);
        Assert.Equal(">> outer ", texts[0]);
        Assert.Equal(">> inner ", texts[1]);
        Assert.Matches("^<< inner +\\d+$", texts[2]);
        Assert.Matches("^-- outer +\\d+ step 1$", texts[3]);
        Assert.Matches("^<< outer +\\d+$", texts[4]);
        Assert.All(lines, l => Assert.Equal(xloglevel.notice, l.level));
    }

    [Fact]
    public void exception_text_and_json_hold_inner_and_outer()
    {
        // The wrapped SocketException is never thrown, so both stack traces are empty.
        Exception ex = new InvalidOperationException("outer \"quoted\"", new SocketException((int)SocketError.ConnectionRefused));

        // The innermost exception comes first. Its message ends with the SocketError name and
        // number in parentheses, and the outer exception's Message and Type follow.
        string text = ErrorHandling.get_ex_text(ex);
        Assert.Matches("^Message: .*\\(ConnectionRefused, 10061\\)\\r?\\nType: System.Net.Sockets.SocketException\\r?\\n", text);
        Assert.Contains("Message: outer \"quoted\"" + Environment.NewLine + "Type: System.InvalidOperationException", text);

        // The JSON has the innermost exception at the top level, with the wrapping one nested
        // under "outer". Quotes in messages are escaped.
        string json = ErrorHandling.get_ex_json(ex);
        Assert.StartsWith("{\"msg\":\"", json);
        Assert.Contains("(ConnectionRefused, 10061)\",\"type\":\"System.Net.Sockets.SocketException\",\"stack\":\"\",\"outer\":{\"msg\":\"outer \\\"quoted\\\"\",\"type\":\"System.InvalidOperationException\",\"stack\":\"\"}}", json);
        Assert.EndsWith("}}", json);
    }

    [Fact]
    public void saved_exception_goes_to_xerr_files_unless_filtered()
    {
        Exception ex = new ApplicationException("saved " + Guid.NewGuid());
        string json = ErrorHandling.get_ex_json(ex);
        string md5 = AppHelpers.md5(json);
        // save_exception writes the JSON to 1-<md5 of that JSON>.xerr. It also writes a line
        // starting "E", then a tab, the md5, a tab and the executable name to that day's
        // 0-yyyyMMdd-pid.xerr file.
        ErrorHandling.save_exception(ex);

        Assert.Equal(json, wait_for_file(Path.Combine(logs_path, "1-" + md5 + ".xerr")));
        string stat = wait_for_file(Path.Combine(logs_path, "0-" + DateTime.Now.ToString("yyyyMMdd") + "-" + AppHelpers.app_proc_id + ".xerr"));
        Assert.Contains("E\t" + md5 + "\t" + Path.GetFileNameWithoutExtension(AppHelpers.executable_path) + "\t", stat);

        Exception filtered = new ApplicationException("filtered " + Guid.NewGuid());
        // A filter returning true keeps an exception from being saved. The test waits 500 ms
        // before checking that no file appeared.
        ErrorHandling.exception_filter_handler filter = s => s.exception == filtered;
        ErrorHandling.catch_filter += filter;
        try
        {
            ErrorHandling.save_exception(filtered);
            Thread.Sleep(500);
        }
        finally
        {
            ErrorHandling.catch_filter -= filter;
        }
        Assert.False(File.Exists(Path.Combine(logs_path, "1-" + AppHelpers.md5(ErrorHandling.get_ex_json(filtered)) + ".xerr")));
    }

    [Fact]
    public void caught_thread_exception_is_handled_unless_filtered()
    {
        List<ErrorHandling.exception_state> handled = new List<ErrorHandling.exception_state>();
        ErrorHandling.catch_unhandled_exception(false);
        ErrorHandling.handle_exception += handled.Add;
        ErrorHandling.exception_filter_handler filter = s => s.exception.Message == "filtered";
        ErrorHandling.catch_filter += filter;
        try
        {
            // Application.OnThreadException raises the Windows Forms thread exception event. Only
            // the unfiltered exception reaches handle_exception, marked as a thread exception.
            Application.OnThreadException(new ApplicationException("handled"));
            Application.OnThreadException(new ApplicationException("filtered"));
        }
        finally
        {
            ErrorHandling.handle_exception -= handled.Add;
            ErrorHandling.catch_filter -= filter;
        }
        Assert.Single(handled);
        Assert.Equal("handled", handled[0].exception.Message);
        Assert.True(handled[0].is_thread_exception);
    }

    [Fact]
    public void a_program_saves_its_crash_and_survives_a_locked_report()
    {
        // The compiled program sits beside its own copy of App.Utilities.dll, so its
        // application_path and logs folder are in this temp folder.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "logs"));
        string lib = Path.Combine(dir, "App.Utilities.dll");
        File.Copy(typeof(ErrorHandling).Assembly.Location, lib);
        CompilerParameters options = new CompilerParameters(new[] { lib }, Path.Combine(dir, "program.exe")) { GenerateExecutable = true };
        CompilerResults compiled = new CSharpCodeProvider().CompileAssemblyFromSource(options,
            "using System; using System.IO; using System.Threading; using App.Utilities; static class program { static void Main(string[] args) {" +
            " AppHelpers.app_run_type = app_run_type_enum.console; ErrorHandling.catch_unhandled_exception(false);" +
            " if (args[1] == \"crash\") { new Thread(() => { throw new ApplicationException(args[0]); }).Start(); Thread.Sleep(10000); }" +
            " using (File.Create(Path.Combine(AppHelpers.application_path, \"logs\", \"0-\" + DateTime.Now.ToString(\"yyyyMMdd\") + \"-\" + AppHelpers.app_proc_id + \".xerr\")))" +
            " { ErrorHandling.save_exception(new ApplicationException(args[0])); Thread.Sleep(1000); } } }");
        Assert.Empty(compiled.Errors);

        string[] marks = { Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N") };
        int[] exit_codes = new int[2];
        for (int i = 0; i < 2; ++i)
        {
            // The first run throws an unhandled exception on a thread and must still leave a
            // 1-*.xerr file with its mark. Its exit code is not checked. The second run holds that
            // day's 0-*.xerr file open while saving, and it must still save its exception and exit
            // with 0.
            using (Process program = Process.Start(new ProcessStartInfo(options.OutputAssembly, marks[i] + (i == 0 ? " crash" : " locked")) { UseShellExecute = false }))
            {
                Assert.True(program.WaitForExit(20000));
                exit_codes[i] = program.ExitCode;
            }
        }
        string[] saved = Directory.GetFiles(Path.Combine(dir, "logs"), "1-*.xerr").Select(File.ReadAllText).ToArray();
        Assert.Contains(saved, text => text.Contains(marks[0]));
        Assert.Contains(saved, text => text.Contains(marks[1]));
        Assert.Equal(0, exit_codes[1]);
    }

    [Fact]
    public void server_netlog_sends_log_lines_to_a_viewer()
    {
        List<xlogwriteeventargs> lines = capture(NetLog.enable_server_netlog);
        // Turning the server netlog on writes one notice line that ends with the listening port,
        // and that port must be within NetLog's server port range.
        Match m = Regex.Match(lines.Single(l => l.level == xloglevel.notice).text, "Netlog listening at .*:(\\d+)\\.\\.\\.$");
        int port = int.Parse(m.Groups[1].Value);
        Assert.InRange(port, NetLog.netlog_server_port_start, NetLog.netlog_server_port_start + NetLog.netlog_server_port_count - 1);

        using (TcpClient viewer = new TcpClient("127.0.0.1", port))
        {
            // Lines keep being written every 50 ms, up to 100 times, until the viewer has data.
            // This is because the viewer may not be registered yet when the first lines are
            // written.
            for (int i = 0; i < 100 && viewer.Available == 0; ++i)
            {
                Log.write(xloglevel.info, "to viewer");
                Thread.Sleep(50);
            }
            string line = viewer.GetStream().read_line();
            Assert.Matches("^I .* to viewer$", line);
        }
    }

    [Fact]
    public void client_netlog_without_a_free_port_only_warns()
    {
        List<Socket> held = new List<Socket>();
        try
        {
            // Every port in the client range is bound and listening, so enable_client_netlog finds
            // none free. It must then write exactly one warn line rather than throw.
            for (int port = NetLog.netlog_client_port_start; port < NetLog.netlog_client_port_start + NetLog.netlog_client_port_count; ++port)
            {
                Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                s.Bind(new IPEndPoint(IPAddress.Any, port));
                s.Listen(1);
                held.Add(s);
            }
            List<xlogwriteeventargs> lines = capture(NetLog.enable_client_netlog);
            Assert.Equal(xloglevel.warn, lines.Single().level);
        }
        finally
        {
            held.ForEach(s => s.Close());
        }
    }
}
