/*
 * Wraps MessageBox.Show with fixed button and icon sets for information, confirmation, error,
 * question and warning prompts. Every overload ends in the four-argument show, which uses
 * default_title as the caption; the format overloads apply string.Format first.
 */
using System.Windows.Forms;

namespace App.Utilities
{
    public static class MessageBoxHelper
    {
        public static void show(string text)
        {
            // Asterisk shows the information icon with a single OK button.
            MessageBoxHelper.show(text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
        }

        public static void show(string format, params object[] args)
        {
            MessageBoxHelper.show(string.Format(format, args));
        }

        /// <summary>
        /// A string argument binds to show(string), so this overload handles other objects,
        /// rendered through AppHelpers.get_object_text.
        /// </summary>
        public static void show(object obj)
        {
            MessageBoxHelper.show(AppHelpers.get_object_text(obj));
        }

        public static DialogResult show_cancel(string text)
        {
            // Returns whichever of Yes, No or Cancel the user picks.
            return MessageBoxHelper.show(text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult show_cancel(string format, params object[] args)
        {
            return MessageBoxHelper.show_cancel(string.Format(format, args));
        }

        public static void show_error(string text)
        {
            // Hand is the error (stop) icon.
            MessageBoxHelper.show(text, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
        }

        public static void show_error(string format, params object[] args)
        {
            MessageBoxHelper.show_error(string.Format(format, args));
        }

        public static bool show_question(string text)
        {
            // True only when Yes is clicked.
            return MessageBoxHelper.show(text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes;
        }

        public static bool show_question(string format, params object[] args)
        {
            return MessageBoxHelper.show_question(string.Format(format, args));
        }

        public static void show_warn(string text)
        {
            // Exclamation shows the warning icon.
            MessageBoxHelper.show(text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
        }

        public static void show_warn(string format, params object[] args)
        {
            MessageBoxHelper.show_warn(string.Format(format, args));
        }

        public static string default_title
        {
            get
            {
                // The title is read from AppHelpers.app_title on first use and then cached;
                // setting it to null makes the next read fetch it again.
                if (_default_title == null)
                {
                    _default_title = AppHelpers.app_title;
                }
                return _default_title;
            }
            set
            {
                _default_title = value;
            }
        }

        public static DialogResult show(string text, MessageBoxButtons buttons, MessageBoxIcon icons, MessageBoxDefaultButton defaultbutton)
        {
            return MessageBox.Show(text, default_title, buttons, icons, defaultbutton);
        }

        private static string _default_title = null;

    }
}
