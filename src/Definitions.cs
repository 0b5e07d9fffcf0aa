/*
 * Holds process-wide folder paths and a log writer behind one lazily created instance. The first
 * use of Instance creates the per-user config folder, removes old log files there, then names one
 * timestamped log file that every later logIt call in the run appends to. It also derives the
 * vendor data, profile and plugin folders, and picks the install folder, falling back from the
 * 32-bit program files folder to the default one when the former is missing.
 */
using System;
using System.IO;

namespace BrideVex
{
    public class Definitions
    {
        private static Definitions instance = null;

        public string AppVersion;
        public string configPath;
        public string logFileName;
        public string elgatoDir;
        public string pluginsDir;
        public string profilesDir;
        public string programDir;

        private Definitions()
        {
            // Version parts are joined as Major.Minor bBuild with two-digit padding, so version
            // 1.5.3 gives "1.05 b03".
            AppVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Major + "." + make2Digits(System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Minor) + " b" + make2Digits(System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Build);
            configPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "MELBETRA_SI" + Path.DirectorySeparatorChar + "BrideVex";
            if (!Directory.Exists(configPath))
            {
                Directory.CreateDirectory(configPath);
            }
            // Cleanup runs after the folder exists and before the new log is named, so the current
            // run's log is never among the deleted files.
            CleanUpLogs();
            // Fields are zero-padded so names sort by time; a start at 9:05:07 ends the stamp with
            // "090507".
            logFileName = configPath + Path.DirectorySeparatorChar + "LAAO_log_" + make2Digits(DateTime.Now.Year) + make2Digits(DateTime.Now.Month) + make2Digits(DateTime.Now.Day) + make2Digits(DateTime.Now.Hour) + make2Digits(DateTime.Now.Minute) + make2Digits(DateTime.Now.Second) + ".txt";
            elgatoDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "Elgato" + Path.DirectorySeparatorChar + "StreamDeck";
            profilesDir = elgatoDir + Path.DirectorySeparatorChar + "ProfilesV2";
            pluginsDir = elgatoDir + Path.DirectorySeparatorChar + "Plugins";
            programDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + Path.DirectorySeparatorChar + "Elgato" + Path.DirectorySeparatorChar +"StreamDeck";
            if (!Directory.Exists(programDir))
            {
                programDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + Path.DirectorySeparatorChar + "Elgato" + Path.DirectorySeparatorChar + "StreamDeck";
            }
        }

        public static Definitions Instance
        {
            get
            {
                // Built on first access only; later calls return the same object, so paths and the
                // log name stay fixed for the run.
                if (instance == null)
                {
                    instance = new Definitions();
                }
                return instance;
            }
        }

        /// <summary>
        /// Pads to at least two digits and keeps the sign: 7 gives "07", -3 gives "-03", 123 stays
        /// "123".
        /// </summary>
        public static string make2Digits(int val)
        {
            string s = val.ToString();
            if (val >= 0)
            {
                if (val < 10)
                {
                    s = "0" + s;
                }
            }
            else
            {
                if (val > -10)
                {
                    s = "-0" + Math.Abs(val).ToString();
                }
            }
            return s;
        }

        public void logIt(string s)
        {
            try
            {
                // The file is reopened in append mode for each entry and closed at once, and any
                // failure is swallowed so logging never throws to callers.
                using (StreamWriter sw = new StreamWriter(logFileName, true))
                {
                    var t = DateTime.Now;
                    // Milliseconds are not padded, so 5 ms shows as ".5".
                    sw.WriteLine(t.ToString() + "." + t.Millisecond.ToString() + " : " + s);
                }
            }
            catch
            {
            }
        }

        private void CleanUpLogs ()
        {
            DirectoryInfo dir = new DirectoryInfo(configPath);
            if (dir.Exists)
            {
                FileInfo[] files = dir.GetFiles("*.txt");
                foreach (FileInfo fi in files)
                {
                    // Age runs from the last write, so any .txt file untouched for three or more
                    // days is deleted; a failed delete is skipped.
                    TimeSpan age = new TimeSpan(DateTime.Now.Ticks - fi.LastWriteTime.Ticks);
                    if (age.TotalDays >= 3)
                    {
                        try
                        {
                            fi.Delete();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
    }
}
