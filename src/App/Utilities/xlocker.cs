/*
 * Holds an exclusive lock file next to the executable, named with .lck appended, so a second
 * holder cannot open it while the first keeps it open. release_lock closes and deletes the file,
 * and the finalizer releases any lock still held.
 */
using System.IO;

namespace App.Utilities
{
    public class xlocker
    {
        public xlocker()
        {
            filepath = AppHelpers.executable_path + ".lck";
        }

        ~xlocker()
        {
            release_lock();
        }

        public bool get_lock()
        {
            // False when this instance already holds the lock.
            if (fs != null) return false;
            try
            {
                // FileShare.None makes the open fail while any other stream has the file, and that
                // failure is reported as false.
                fs = File.Open(filepath, FileMode.Create, FileAccess.Write, FileShare.None);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void release_lock()
        {
            if (fs != null)
            {
                fs.Close();
                try
                {
                    // Errors while deleting are ignored.
                    File.Delete(filepath);
                }
                catch { }
                fs = null;
            }
        }

        private string filepath = null;
        private FileStream fs = null;
    }
}
