/*
 * Routes log text to subscribed sinks. Every write overload formats its text and calls
 * _write_handler. By default that handler stamps the line with the time and thread ID and raises
 * on_write. enable_file_log and enable_console_log attach or detach the file and console sinks.
 * Each sink keeps its own flag mask and records an entry only when all bits of the entry's level
 * are in that mask. get_level_index and get_least_flags turn one level into a mask of that level
 * and every higher bit.
 */
using System;
using System.Text;
using System.Threading;
using System.IO;

namespace App.Utilities
{
    public static class Log
    {
        /// <summary>
        /// Level used by the write overloads that take none.
        /// </summary>
        private const xloglevel _default_write_level = xloglevel.debug;
        /// <summary>
        /// Only the initial capacity of the args pool; more instances are created on demand when it
        /// runs dry.
        /// </summary>
        private const int _default_args_pool_length = 3;

        #region 文件日志

        private const string _file_log_dir = "logs";
        private const string _file_log_ext = ".log";

        /// <summary>
        /// 启用写文件日志。
        /// </summary>
        /// <param name="level">记录指定级别以上的日志。</param>
        public static void enable_file_log(xloglevel level)
        {
            _file_write_level = level;
           
            // Looks the sink up among current subscriptions, so repeated calls neither attach it
            // twice nor detach one that is absent.
            bool attached = check_write_handler("file_write_log");
            if (_file_write_level > xloglevel.none)
            {
                // The executable name is captured here once and reused in every log file name.
                _file_exe_name = Path.GetFileNameWithoutExtension(AppHelpers.executable_path);

                if (!attached)
                {
                    on_write += file_write_log;
                }
            }
            else
            {
                if (attached)
                {
                    on_write -= file_write_log;
                }
            }
        }

        private static void file_write_log(object sender, xlogwriteeventargs ea)
        {
            // 日志等级小于指定等级的，不做记录
            if ((_file_write_level & ea.level) != ea.level) return;

            // 格式：<等级> <日志>
            string text = string.Format("{0} {1}{2}", get_level_char(ea.level), ea.text, AppHelpers.NewLine);

            // 日志文件名：<程序名>-<日期>-<进程ID>.log
            string dirpath = Path.Combine(AppHelpers.application_path, _file_log_dir);
            // The name includes the date and the process ID, so each day and each process get
            // their own file.
            string filename = string.Format("{0}-{1}-{2}{3}", _file_exe_name, DateTime.Now.ToString("yyMMdd"), AppHelpers.app_proc_id, _file_log_ext);
            string path = Path.Combine(dirpath, filename);
            // A missing logs directory is created and the append is retried once.
            try
            {
                file_flush_log(path, text);
            }
            catch (DirectoryNotFoundException )
            {
                Directory.CreateDirectory(dirpath);
                file_flush_log(path, text);
            }
        }

        private static string _file_exe_name = null;
        private static object _file_write_locker = new object();

        private static void file_flush_log(string path, string text)
        {
            // The lock keeps concurrent writers in this process from colliding on the same file.
            lock (_file_write_locker)
            {
                using (StreamWriter writer = File.AppendText(path))
                {
                    writer.Write(text);

                    writer.Close();
                }
            }

        }

        #endregion

        #region 控制台日志

        /// <summary>
        /// 启用控制台记录。
        /// </summary>
        /// <param name="level">记录指定级别以上的日志。</param>
        public static void enable_console_log(xloglevel level)
        {
            // Console output is enabled only for console applications; any other run type forces
            // the level to none, which also detaches the sink.
            if (AppHelpers.app_run_type == app_run_type_enum.console)
            {
                _console_write_level = level;
            }
            else
            {
                _console_write_level = xloglevel.none;
            }

            bool attached = check_write_handler("console_write_log");
            if (_console_write_level > xloglevel.none)
            {
                if (!attached)
                {
                    on_write += console_write_log;
                }
            }
            else
            {
                if (attached)
                {
                    on_write -= console_write_log;
                }
            }
        }

        private static void console_write_log(object sender, xlogwriteeventargs ea)
        {
            // 日志等级小于指定等级的，不做记录
            if ((_console_write_level & ea.level) != ea.level) return;
            Console.WriteLine("{0} {1}", get_level_char(ea.level), ea.text);
        }

        private static xloglevel _console_write_level = xloglevel.none;
        private static xloglevel _file_write_level = xloglevel.none;

        #endregion

        /// <summary>
        /// 写日志。
        /// </summary>
        /// <param name="text">日志内容。</param>
        public static void write(string text)
        {
            _write_handler(_default_write_level, text);
        }

        /// <summary>
        /// 写日志。
        /// </summary>
        /// <param name="format">格式化字符串。</param>
        /// <param name="args">字符串参数。</param>
        public static void write(string format, params object[] args)
        {
            _write_handler(_default_write_level, string.Format(format, args));
        }

        public static void write(xloglevel level, string text)
        {
            _write_handler(level, text);
        }

        public static void write(xloglevel level, string format, params object[] args)
        {
            _write_handler(level, string.Format(format, args));
        }

        private static void set_write_handler()
        {
            set_write_handler(default_write_handler);
        }

        private static void set_write_handler(write_handler_delegate handler)
        {
            if (handler == null) throw new ArgumentNullException("handler");
            _write_handler = handler;
        }

        /// <summary>
        /// With no subscribers nothing is formatted. Otherwise a pooled args object is reused: its
        /// builder gets the time with milliseconds, the managed thread ID padded to three digits
        /// (thread 7 gives 007) and the text. The same instance goes back to the pool after every
        /// handler has run, so handlers must not keep it.
        /// </summary>
        private static void default_write_handler(xloglevel level, string text)
        {
            if (on_write == null) return;
            xlogwriteeventargs arg = _args.Pop();
            arg.sb.Clear();
            arg.sb.Append(DateTime.Now.ToString("HH:mm:ss.fff "));
            arg.sb.Append(Thread.CurrentThread.ManagedThreadId.ToString("d3")).Append(' ');
            arg.sb.Append(text);
            arg.level = level;
            arg.text = arg.sb.ToString();
            // Handlers run synchronously on the writing thread.
            on_write(null, arg);
            _args.Push(arg);
        }

        public static event EventHandler<xlogwriteeventargs> on_write = null;
        private static write_handler_delegate _write_handler = default_write_handler;
        private delegate void write_handler_delegate(xloglevel level, string text);

        /// <summary>
        /// Uses the first letter of the level name in upper case; emerg maps to G so that it does
        /// not share E with error.
        /// </summary>
        public static char get_level_char(xloglevel level)
        {
            return Char.ToUpper(level == xloglevel.emerg ? 'g' : level.ToString()[0]);
        }

        /// <summary>
        /// Shifts the value left until bit 0x80 is set, counting down from the enum's bit width
        /// minus one. For a one-byte enum, level 0x04 takes five shifts, so 7 - 5 = 2, the index of
        /// its highest set bit. A level of zero gives -1.
        /// </summary>
        public static int get_level_index(xloglevel level)
        {
            int index = sizeof(xloglevel) * 8 - 1;
            int temp = (int)level;
            while (index >= 0 && (temp & 0x80) == 0)
            {
                temp <<= 1;
                index--;
            }
            return index;
        }

        /// <summary>
        /// ORs in copies of the level shifted left once for each bit position above its index. For
        /// a one-byte enum, 0x04 has index 2 and five shifts follow, giving
        /// 0x04|0x08|0x10|0x20|0x40|0x80 = 0xFC.
        /// </summary>
        public static xloglevel get_least_flags(xloglevel level)
        {
            int temp = (int)level;
            int flags = temp;
            int index = get_level_index(level);
            while (++index < sizeof(xloglevel) * 8)
            {
                temp <<= 1;
                flags |= temp;
            }
            return (xloglevel)flags;
        }

        /// <summary>
        /// Recognises this class's own sinks by declaring type and method name.
        /// </summary>
        private static bool check_write_handler(string name)
        {
            if (on_write != null)
            {
                Delegate[] dgs = on_write.GetInvocationList();
                foreach (Delegate dg in dgs)
                {
                    if (dg.Method.DeclaringType.FullName == "App.Utilities.Log" && dg.Method.Name == name) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pop returns a new instance when the pool is empty, so concurrent writers each get their
        /// own args object.
        /// </summary>
        private static xpool<xlogwriteeventargs> _args = new xpool<xlogwriteeventargs>(_default_args_pool_length);
    }

    /// <summary>
    /// Event data for on_write; only this assembly and derived classes set level and text.
    /// </summary>
    public class xlogwriteeventargs : EventArgs
    {
        public xloglevel level
        {
            get;
            protected internal set;
        }

        public string text
        {
            get;
            protected internal set;
        }

        protected internal StringBuilder sb
        {
            get;
            private set;
        }

        /// <summary>
        /// Only this constructor allocates sb, which default_write_handler fills; the pool creates
        /// its instances through it.
        /// </summary>
        public xlogwriteeventargs()
        {
            sb = new StringBuilder();
        }

        /// <summary>
        /// Leaves sb null.
        /// </summary>
        public xlogwriteeventargs(xloglevel level, string text)
        {
            this.level = level;
            this.text = text;
        }
    }
}
