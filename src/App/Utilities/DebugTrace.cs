/*
 * Provides ad hoc timing and debug output. Timing keeps a stack of open blocks. A call with
 * newblock true pushes a block and logs its start. A later call on the top block with text logs a
 * lap and restarts its clock, and a call with null text logs the total and pops the block. Elapsed
 * times go to Log.write in milliseconds, at the level last set through Timing(text, level). The
 * print overloads all end in p, which writes to the debugger, the console or a Notepad window
 * depending on whether a debugger is attached and on AppHelpers.app_run_type.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;

namespace App.Utilities
{
    public static class DebugTrace
    {
        /// <summary>
        /// Ends the top block because the text is null: it logs "&lt;&lt;" with the elapsed time
        /// and pops the block. With no open block it throws InvalidOperationException.
        /// </summary>
        public static void Timing( )
        {
            Timing(null);
        }

        public static void Timing(string text)
        {
            Timing(text, false);
        }

        public static void Timing(string text, bool newblock)
        {
            if (_timings == null)
            {
                _timings = new Stack<timing_info>();
            }
            // Continuing a block needs one to be open, so a call without newblock on an empty
            // stack throws.
            if (!newblock && _timings.Count == 0) throw new InvalidOperationException ();

            timing_info timing;
            if (newblock)
            {
                timing = new timing_info();
                _timings.Push(timing);
            }
            else
            {
                timing = _timings.Peek();
            }
            // Only a freshly pushed block has ticks 0, so this branch is a block's start, and its
            // text becomes the title that every later line of the block repeats.
            if (timing.ticks == 0)
            {
                timing.title = text;
                Log.write(_timing_level, ">> {0,-6}", timing.title);
                timing.ticks = DateTime.Now.Ticks;
            }
            else if ( text != null )
            {
                // Elapsed milliseconds are the tick difference divided by 10,000 ticks per
                // millisecond, so 25,000,000 ticks print as 2500. The clock then restarts, so each
                // lap is measured from the previous call.
                Log.write(_timing_level, "-- {0,-8}{1,6} {2}", timing.title, (DateTime.Now.Ticks - timing.ticks) / TimeSpan.TicksPerMillisecond, text);
                timing.ticks = DateTime.Now.Ticks;
            }
            else
            {
                Log.write(_timing_level, "<< {0,-8}{1,6}", timing.title, (DateTime.Now.Ticks - timing.ticks) / TimeSpan.TicksPerMillisecond);
                _timings.Pop();
            }
        }

        /// <summary>
        /// The level applies to all later timing output, not only to this block; the call then
        /// opens a new block titled text.
        /// </summary>
        public static void Timing(string text, xloglevel level)
        {
            _timing_level = level;
            Timing(text, true);
        }

        /// <summary>
        /// A lone string binds to Timing(string), so this overload runs only when format arguments
        /// follow.
        /// </summary>
        public static void Timing(string format, params object[] args)
        {
            Timing(string.Format(format, args));
        }

        /// <summary>
        /// Conditional("XDEBUG") removes calls to these print overloads at compile time unless the
        /// calling code defines XDEBUG.
        /// </summary>
        [Conditional("XDEBUG")]
        public static void print(string text)
        {
            p(text);
        }

        [Conditional("XDEBUG")]
        public static void print(string format, params object[] args)
        {
            p(string.Format(format, args));
        }

        [Conditional("XDEBUG")]
        public static void print(object obj)
        {
            p(AppHelpers.get_object_text(obj));
        }

        /// <summary>
        /// Each line gets an "X" prefix and a timestamp with milliseconds.
        /// </summary>
        private static void p(string text)
        {
            string output = string.Format("X {0} {1}", DateTime.Now.ToString("HH:mm:ss.fff"), text);
            if (Debugger.IsAttached)
            {
                Debug.Print(output);
            }
            else
            {
                if (AppHelpers.app_run_type == app_run_type_enum.console)
                {
                    Console.WriteLine(output);
                }
                else if (AppHelpers.app_run_type == app_run_type_enum.form)
                {
                    if (_f_text == null)
                    {
                        _f_text = new StringBuilder();
                    }
                    // Notepad is started on first use, or again after its process has exited, and
                    // the collected text is reset. The loop waits until the process has a main
                    // window, and then its EDIT child control is looked up to receive the text.
                    if (_f_proc == null || _f_proc.HasExited)
                    {
                        _f_text.Clear();
                        _f_proc = Process.Start("notepad.exe");
                        while (_f_proc.MainWindowHandle == IntPtr.Zero) _f_proc.Refresh();
                        _f_edit = xwin32.FindWindow(_f_proc.MainWindowHandle, System.IntPtr.Zero, "EDIT", null);
                    }
                    // The whole accumulated text, without the timestamp prefix, replaces the edit
                    // control's contents on every call.
                    _f_text.AppendLine(text);
                    xwin32.SetWindowText(_f_edit, _f_text.ToString());
                }
                else
                {
                    // Run types other than console and form produce no output and throw.
                    throw new InvalidOperationException();
                }
            }
        }

        private class timing_info
        {
            public string title = null;
            public long ticks = 0;
        }

        private static xloglevel _timing_level = xloglevel.info;
        private static Stack<timing_info> _timings = null;
        private static StringBuilder _f_text = null;
        private static Process _f_proc = null;
        private static IntPtr _f_edit = IntPtr.Zero;
    }
}
