// Replaces the maker's VnlUtilsNET.VnlUtils, which is not to be had; written from its callers here.
using System;

namespace VnlUtilsNET
{
    public class VnlUtils
    {
        /// <summary>
        /// Reads true/false, yes/no and 1/0 in any case; anything else throws FormatException.
        /// </summary>
        public static bool ConvertToBool(string value)
        {
            switch (value.ToLower())
            {
                case "true":
                case "yes":
                case "1":
                    return true;
                case "false":
                case "no":
                case "0":
                    return false;
                default:
                    throw new FormatException(string.Format("{0} is not a boolean value.", value));
            }
        }
    }
}
