// Replaces the maker's GalleniaUtilsNET.GalleniaUtils, which is not to be had; written from its callers here.
using System.IO;
using System.Reflection;

namespace GalleniaUtilsNET
{
    public class GalleniaUtils
    {
        /// <summary>
        /// The running program's folder, without a trailing separator.
        /// </summary>
        public static string GetRunningFolder()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// The updater is installed in the client's folder.
        /// </summary>
        public static string GetVectorAssetManagementClientFolder()
        {
            return GetRunningFolder();
        }

        /// <summary>
        /// Removes one pair of enclosing double quotes.
        /// </summary>
        public static string StripDoubleQuotes(string text)
        {
            if (text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\""))
            {
                return text.Substring(1, text.Length - 2);
            }
            return text;
        }

        /// <summary>
        /// Removes one trailing backslash; null stays null.
        /// </summary>
        public static string StripTerminatingBackslash(string text)
        {
            if (text != null && text.EndsWith("\\"))
            {
                return text.Substring(0, text.Length - 1);
            }
            return text;
        }
    }
}
