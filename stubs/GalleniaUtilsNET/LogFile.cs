// Replaces the maker's GalleniaUtilsNET.LogFile, which is not to be had; written from its callers here.
using System;
using System.IO;

namespace GalleniaUtilsNET
{
    /// <summary>
    /// A text log. Each call reaches the file at once; text goes out as the callers give it.
    /// </summary>
    public class LogFile
    {
        private string fileName;
        private bool timeStamp;

        public LogFile(string fileName) : this(fileName, false, true)
        {
        }

        /// <summary>
        /// Creates the file's folder when missing. Overwrite empties an existing file, else lines are
        /// appended.
        /// </summary>
        public LogFile(string fileName, bool overwrite, bool timeStamp)
        {
            // Callers may name the file with Windows separators, such as Logs\PidUpdater.exe.log.
            this.fileName = fileName.Replace('\\', Path.DirectorySeparatorChar);
            this.timeStamp = timeStamp;

            string folder = Path.GetDirectoryName(this.fileName);
            if (folder != null && folder.Length > 0)
            {
                Directory.CreateDirectory(folder);
            }
            if (overwrite)
            {
                File.WriteAllText(this.fileName, string.Empty);
            }
        }

        public void Log(string format, params object[] args)
        {
            Log(timeStamp, format, args);
        }

        /// <summary>
        /// The text is formatted only when args are given; a date-time prefix goes first when
        /// timeStamp is set.
        /// </summary>
        public void Log(bool timeStamp, string format, params object[] args)
        {
            string text = format;
            if (args != null && args.Length > 0)
            {
                text = string.Format(format, args);
            }
            if (timeStamp)
            {
                text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text;
            }
            File.AppendAllText(fileName, text);
        }
    }
}
