// Replaces the maker's SelfUpdaterLib.UpdateList, which is not to be had; written from its callers here.
using System.Collections;
using GalleniaUtilsNET;

namespace SelfUpdaterLib
{
    /// <summary>
    /// The updates of an Update.ini file: one section each, in file order.
    /// </summary>
    public class UpdateList : ArrayList
    {
        public UpdateList(string fileName)
        {
            foreach (string section in new IniUtils(fileName).GetSectionNames())
            {
                Add(new Update(fileName, section));
            }
        }
    }
}
