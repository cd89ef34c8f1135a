/*
 * Installs process-wide exception handlers and records exceptions as report files.
 * catch_unhandled_exception hooks AppDomain.UnhandledException and Application.ThreadException;
 * both build an exception_state and pass it to default_exception_handler. That handler drops the
 * state if any catch_filter handler returns true, saves it, and then raises handle_exception,
 * which includes show_exception when show is requested. Saving turns the exception chain into JSON
 * and writes it once per distinct MD5 hash. It also appends a line to a daily statistics file,
 * both under a logs folder and behind one shared lock.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Net.Sockets;
using System.IO;
using System.Threading;

namespace App.Utilities
{
    public static class ErrorHandling
    {
        /// <summary>
        /// Catch exception that thrown by main window thread with default behavior.
        /// </summary>
        public static void catch_unhandled_exception()
        {
            catch_unhandled_exception(true);
        }

        /// <summary>
        /// Catch exception that thrown by main window thread.
        /// </summary>
        /// <param name="show">Show exception at the same time.</param>
        public static void catch_unhandled_exception(bool show)
        {
            // Exceptions from threads other than the window thread arrive here and are marked as
            // not window-thread exceptions.
            AppDomain.CurrentDomain.UnhandledException += (object s, UnhandledExceptionEventArgs ex) =>
            {
                exception_state state = new exception_state ();
                state.exception = ex.ExceptionObject as Exception;
                state.is_thread_exception = false;
                default_exception_handler(state);
            };

            // CatchException makes Windows Forms route exceptions on the UI thread to
            // Application.ThreadException, whose handler marks them as window-thread exceptions.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (object s, ThreadExceptionEventArgs ex) =>
            {
                exception_state state = new exception_state();
                state.exception = ex.Exception;
                state.is_thread_exception = true;
                default_exception_handler(state);
            };
            
            // Each call subscribes its handlers again, so calling this twice with show true adds
            // show_exception twice.
            if (show)
            {
                handle_exception += show_exception;
            }
        }

        /// <summary>
        /// Filters are invoked one at a time instead of as a multicast, so the result is true as
        /// soon as any one of them returns true, and false when there are none.
        /// </summary>
        public static bool is_ignorable(exception_state state)
        {
            if (catch_filter == null) return false;
            foreach (exception_filter_handler block in catch_filter.GetInvocationList()) if (block(state)) return true;
            return false;
        }

        /// <summary>
        /// Pretty exception text.
        /// </summary>
        /// <param name="ex">Exception target.</param>
        /// <returns>Text of exception.</returns>
        public static string get_ex_text(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            get_ex_text(ex, sb);
            return sb.ToString();
        }

        /// <summary>
        /// To build pretty exception text.
        /// </summary>
        /// <param name="ex">Exception target.</param>
        /// <param name="sb">The output StringBuilder for show.</param>
        public static void get_ex_text(Exception ex, StringBuilder sb)
        {
            // Inner exceptions are written first, so the text runs from the innermost cause out to
            // ex, with message, type and stack trace lines for each level. A null ex throws
            // NullReferenceException here.
            if (ex.InnerException != null)
            {
                get_ex_text(ex.InnerException, sb);
            }

            sb.AppendFormat("Message: {0}", AppHelpers.encode_single_line_string(ex.Message));
            // For socket errors, the SocketError name and native code follow the message, for
            // example " (ConnectionRefused, 10061)".
            if (ex is SocketException)
            {
                SocketException ex_ = ex as SocketException;
                sb.AppendFormat(" ({0}, {1})", ex_.SocketErrorCode, ex_.NativeErrorCode);
            }
            sb.AppendLine();
            sb.AppendFormat("Type: {0}", ex.GetType());
            sb.AppendLine();
            sb.AppendLine(ex.StackTrace);
        }

        /// <summary>
        /// Help method to get string of exception in json format.
        /// </summary>
        /// <param name="ex">The exception.</param>
        /// <returns>String of json exception.</returns>
        public static string get_ex_json(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            get_ex_json(ex, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Help method to get string of exception in json format.
        /// </summary>
        /// <param name="ex">The exception.</param>
        /// <param name="sb">The output StringBuilder for json.</param>
        public static void get_ex_json(Exception ex, StringBuilder sb)
        {
            // Depth starts at 0 so that the outermost call knows it must close every brace opened
            // below it.
            int depth = 0;
            get_ex_json(ex, sb, ref depth);
        }

        /// <summary>
        /// The report is written on a thread-pool thread, so the caller returns before the files
        /// exist.
        /// </summary>
        public static void save_exception(exception_state state)
        {
            ThreadPool.QueueUserWorkItem(save_ex_worker, state);
        }

        public static void save_exception(Exception ex)
        {
            // A fresh state is built with is_thread_exception false; that flag only changes how
            // show_exception displays an exception, not what is saved.
            exception_state state = new exception_state() { exception = ex, is_thread_exception = false };
            save_exception(state);
        }

        public static void save_exception(Exception ex, bool canbeignored)
        {
            save_exception(ex);
        }

        /// <summary>
        /// Window-thread exceptions are saved on the pool, and all others on the current thread, so
        /// their files exist before handle_exception runs. save_ex_worker checks the filters again.
        /// </summary>
        private static void default_exception_handler(exception_state state)
        {
            if (is_ignorable(state)) return;
            if (state.is_thread_exception) save_exception(state.exception);
            else save_ex_worker(state);
            if (handle_exception != null)
            {
                handle_exception(state);
            }
        }

        private static void show_exception(exception_state state)
        {
            try
            {
                Exception ex = state.exception;
                string ex_text = get_ex_text(ex);

                // In a form application only window-thread exceptions get a message box;
                // exceptions raised through the AppDomain event are saved but not shown.
                if (AppHelpers.app_run_type == app_run_type_enum.form)
                {
                    if (state.is_thread_exception)
                    {
                        MessageBoxHelper.show_error(ex_text);
                    }
                }
                else if (AppHelpers.app_run_type == app_run_type_enum.console)
                {
                    Console.WriteLine(ex_text);
                }
                else
                {
                    // Run types other than form and console send the text to the log at error
                    // level.
                    Log.write(xloglevel.error, ex_text);
                }
            }
            catch (Exception ex_)
            {
                // A failure while displaying is saved as its own report instead of escaping the
                // handler.
                save_exception(ex_);
            }
        }

        /// <summary>
        /// state_ is the exception_state queued by save_exception or passed directly by
        /// default_exception_handler.
        /// </summary>
        private static void save_ex_worker(object state_)
        {
            exception_state state = state_ as exception_state;
            if (is_ignorable(state)) return;

            string logspath = string.Empty;
            // Web applications write under App_Data\logs in the AppDomain base directory; every
            // other run type uses a logs folder beside the application.
            if (AppHelpers.app_run_type == app_run_type_enum.web)
            {
                logspath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"App_Data\logs");
            }
            else
            {
                logspath = Path.Combine(AppHelpers.application_path, "logs");
            }

            // The file is named after the MD5 of the JSON, so exceptions with the same messages,
            // types and stacks share one detail file and only the statistics line repeats.
            string msg = get_ex_json(state.exception);
            string md5 = AppHelpers.md5(msg);
            string msgfile = "1-" + md5 + ".xerr";
            string msgpath = Path.Combine(logspath, msgfile);
            try
            {
                // The detail file is written only the first time a hash appears; a missing logs
                // directory is created and the write is retried once.
                if (!File.Exists(msgpath))
                {
                    try
                    {
                        write_ex_msg(msgpath, msg);
                    }
                    catch (DirectoryNotFoundException)
                    {
                        Directory.CreateDirectory(logspath);
                        write_ex_msg(msgpath, msg);
                    }
                }
                write_ex_stat(logspath, md5);
            }
            catch (Exception)
            {
                // a report that cannot be written must not end the program
            }
        }

        /// <summary>
        /// Builds nested JSON with the innermost exception as the outer object and each wrapping
        /// exception under its "outer" key. Take A wrapping B: A's call raises depth to 1 and
        /// recurses, and B appends {"msg":..,"type":..,"stack":.. without closing it. A then
        /// appends ,"outer":{ and its own fields. As the depth-0 call, it raises depth to 2 and
        /// appends "}}", giving {B...,"outer":{A...}}.
        /// </summary>
        private static void get_ex_json(Exception ex, StringBuilder sb, ref int depth)
        {
            int ldepth = depth;
            if (ex.InnerException != null)
            {
                depth++;
                get_ex_json(ex.InnerException, sb, ref depth);
                sb.Append(",\"outer\":");
            }

            sb.Append("{");
            sb.Append("\"msg\":\"").Append(AppHelpers.json_encode_string(ex.Message));
            if (ex is SocketException)
            {
                SocketException ex_ = ex as SocketException;
                // The socket codes land inside the msg string, before its closing quote.
                sb.AppendFormat(" ({0}, {1})", ex_.SocketErrorCode, ex_.NativeErrorCode);
            }
            sb.Append("\",");
            sb.Append("\"type\":\"").Append(AppHelpers.json_encode_string(ex.GetType().ToString())).Append("\",");
            sb.Append("\"stack\":\"").Append(AppHelpers.json_encode_string(ex.StackTrace)).Append("\"");

            // Only the outermost call closes braces: depth counts the inner levels, plus one for
            // its own object.
            if (ldepth == 0)
            {
                depth++;
                for (int i = 0; i < depth; i++)
                {
                    sb.Append("}");
                }
            }
        }

        /// <summary>
        /// Each filter receives the state and returns true to suppress both saving and display.
        /// </summary>
        public static event exception_filter_handler catch_filter = null;
        /// <summary>
        /// Raised after saving, for every exception the filters let through.
        /// </summary>
        public static event exception_response_handler handle_exception = null;

        /// <summary>
        /// Shares _save_write_locker with write_ex_stat, so detail and statistics writes from
        /// parallel pool threads run one at a time.
        /// </summary>
        private static void write_ex_msg(string path, string text)
        {
            lock (_save_write_locker)
            {
                File.WriteAllText(path, text);
            }
        }

        private static void write_ex_stat(string logspath, string hash)
        {
            // One statistics file per day and process, named with 0-, the date and the process ID,
            // beside the detail files.
            string statpath = Path.Combine(logspath, "0-" + DateTime.Now.ToString("yyyyMMdd") + ("-" + AppHelpers.app_proc_id) + ".xerr");
            StringBuilder sb = new StringBuilder();
            // Each line holds E, the hash, the executable name, a yyyyMMddHHmmss timestamp, the
            // MAC address and the host name, separated by tabs and ended by a newline.
            sb.Append('E');
            sb.Append('\t').Append(hash);
            sb.Append('\t').Append(Path.GetFileNameWithoutExtension(AppHelpers.executable_path));
            sb.Append('\t').Append(DateTime.Now.ToString("yyyyMMddHHmmss"));
            sb.Append('\t').Append(AppHelpers.get_mac_addr());
            sb.Append('\t').Append(AppHelpers.get_host_name());
            sb.Append('\n');
            string msg = sb.ToString();
            lock (_save_write_locker)
            {
                using (StreamWriter writer = File.AppendText(statpath))
                {
                    writer.Write(msg);

                    writer.Close();
                }
            }
        }

        /// <summary>
        /// Setters are internal, so code outside this assembly only reads the states handed to
        /// filters and handlers.
        /// </summary>
        public class exception_state
        {
            /// <summary>
            /// Raised by the window thread (Application.ThreadException)
            /// </summary>
            public bool is_thread_exception
            {
                get;
                internal set;
            }

            /// <summary>
            /// Exception Data
            /// </summary>
            public Exception exception
            {
                get;
                internal set;
            }
        }

        public delegate void ex_msg_maker_delegate(exception_state state, StringBuilder sb);
        public delegate bool exception_filter_handler(exception_state state);
        public delegate void exception_response_handler(exception_state state);

        /// <summary>
        /// Serialises every report file write in this class.
        /// </summary>
        private static object _save_write_locker = new object();
    }
}
