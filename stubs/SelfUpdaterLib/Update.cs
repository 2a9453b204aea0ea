// Replaces the maker's SelfUpdaterLib.Update, which is not to be had; written from its callers here.
using System;
using GalleniaUtilsNET;

namespace SelfUpdaterLib
{
    /// <summary>
    /// One update: a section of Update.ini. Each value is read from the file, and each set is
    /// written to it at once, so that the next run sees it.
    /// </summary>
    public class Update
    {
        /// <summary>
        /// Stored by name; a missing value is NONE.
        /// </summary>
        public enum UpdateStatus
        {
            NONE,
            DOWNLOADED,
            INPROGRESS,
            INSTALLED,
            INSTALLATIONERROR
        }

        private string fileName;
        private string section;
        private IniUtils ini;

        public Update(string fileName, string section)
        {
            this.fileName = fileName;
            this.section = section;
            ini = new IniUtils(fileName);
        }

        public string Section
        {
            get { return section; }
        }

        public string PidFile
        {
            get { return ini.ReadValue(section, "PidFile"); }
        }

        public string LogFile
        {
            get { return ini.ReadValue(section, "LogFile"); }
        }

        public UpdateStatus Downloaded
        {
            get { return ReadStatus("Downloaded"); }
        }

        public UpdateStatus Installed
        {
            get { return ReadStatus("Installed"); }
            set { IniUtils.WriteValue(section, "Installed", value.ToString(), fileName); }
        }

        public int InstallStep
        {
            get { return ReadNumber("InstallStep"); }
            set { IniUtils.WriteValue(section, "InstallStep", value.ToString(), fileName); }
        }

        public int InstallCount
        {
            get { return ReadNumber("InstallCount"); }
            set { IniUtils.WriteValue(section, "InstallCount", value.ToString(), fileName); }
        }

        public DateTime InstalledDate
        {
            set { IniUtils.WriteValue(section, "InstalledDate", value.ToString("yyyy-MM-dd HH:mm:ss"), fileName); }
        }

        /// <summary>
        /// A null message is written as an empty value, so the key stays.
        /// </summary>
        public string LastError
        {
            set { IniUtils.WriteValue(section, "LastError", value == null ? string.Empty : value, fileName); }
        }

        private UpdateStatus ReadStatus(string key)
        {
            string value = ini.ReadValue(section, key);
            if (value.Length == 0)
            {
                return UpdateStatus.NONE;
            }
            return (UpdateStatus)Enum.Parse(typeof(UpdateStatus), value, true);
        }

        // A missing number reads as 0.
        private int ReadNumber(string key)
        {
            string value = ini.ReadValue(section, key);
            if (value.Length == 0)
            {
                return 0;
            }
            return Convert.ToInt32(value);
        }
    }
}
