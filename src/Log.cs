using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ZenvaLix
{
    // Fire and forget. If the write fails nothing happens.
    // Rolls over at 2 MB by renaming launcher.log to launcher.log.1.
    internal static class Log
    {
        private static readonly object Gate = new object();
        private static string file;

        internal static void Init(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                file = Path.Combine(dir, "launcher.log");
                FileInfo f = new FileInfo(file);
                // Size is only checked here at start, so the file can pass 2,097,152 bytes during
                // a long run.
                if (f.Exists && f.Length > 2 * 1024 * 1024)
                {
                    string old = file + ".1";
                    // File.Move throws if the target exists, so the previous backup goes first;
                    // only one is kept.
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(file, old);
                }
            }
            catch (Exception)
            {
                // Can not use the folder. Stay out of the way and write nothing
                // later.
                file = null;
            }
        }

        internal static void Write(string message)
        {
            // Null when Init was never called or failed, so logging stays off.
            if (file == null) return;
            lock (Gate)
            {
                try
                {
                    File.AppendAllText(file,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + 
Process.GetCurrentProcess().Id + "] " + message + Environment.NewLine,
                        Encoding.UTF8);
                }
                catch (Exception)
                {
                    // Give up on this entry.
                }
            }
        }
    }
}
