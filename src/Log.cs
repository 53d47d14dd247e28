/*
 * Appends timestamped lines to lumina.log under the per-user local data folder: ordinary messages
 * only while Enabled is set, crash reports always.
 */
using System;
using System.IO;

namespace Lumina
{
    internal static class AppPaths
    {
        // %LOCALAPPDATA%\Lumina: the log and the snapshot tour's PNGs.
        public static string LocalDir
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lumina");
                // Runs on every read; CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }

    // lumina.log in AppPaths.LocalDir; written with --debug or LUMINA_DEBUG=1, crashes always.
    internal static class Log
    {
        public static bool Enabled;
        static readonly object gate = new object();

        public static void Write(string message)
        {
            if (Enabled) Append(message);
        }

        public static void Crash(object exception)
        {
            Append("CRASH " + exception);
        }

        static void Append(string line)
        {
            try
            {
                // The lock keeps concurrent writers from interleaving or colliding on the file,
                // and the empty catch means a logging failure, including one creating the folder,
                // never reaches the caller.
                lock (gate)
                    File.AppendAllText(Path.Combine(AppPaths.LocalDir, "lumina.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
