// Replaces the maker's GalleniaUtilsNET.IniUtils, which is not to be had; written from its callers here.
// Reading and writing the file hand on to the ini-parser-netstandard package.
using System;
using System.Collections;
using System.IO;
using System.Text;
using IniParser;
using IniParser.Model;

namespace GalleniaUtilsNET
{
    /// <summary>
    /// Reads and writes an INI file. Section and key names are compared case-insensitively.
    /// </summary>
    public class IniUtils
    {
        private string fileName;

        public IniUtils(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// Returns the value, or an empty string when the file, the section or the key is missing.
        /// </summary>
        public string ReadValue(string section, string key)
        {
            IniData data = Read(fileName);
            if (data.Sections.ContainsSection(section) && data[section][key] != null)
            {
                return data[section][key];
            }
            return string.Empty;
        }

        /// <summary>
        /// The names of the file's sections, in file order.
        /// </summary>
        public ArrayList GetSectionNames()
        {
            ArrayList names = new ArrayList();
            foreach (SectionData section in Read(fileName).Sections)
            {
                names.Add(section.SectionName);
            }
            return names;
        }

        /// <summary>
        /// Sets key=value in the section, adding the section and the file when missing. A null value
        /// removes the key and a null key removes the whole section. Returns false when the file
        /// can't be written.
        /// </summary>
        public static bool WriteValue(string section, string key, string value, string fileName)
        {
            try
            {
                IniData data = Read(fileName);
                if (key == null)
                {
                    data.Sections.RemoveSection(section);
                }
                else if (value == null)
                {
                    if (data.Sections.ContainsSection(section))
                    {
                        data[section].RemoveKey(key);
                    }
                }
                else
                {
                    data[section][key] = value;
                }
                CreateParser().WriteFile(fileName, data, new UTF8Encoding(false));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static IniData Read(string fileName)
        {
            if (File.Exists(fileName))
            {
                return CreateParser().ReadFile(fileName);
            }
            return CreateParser().Parser.Parse(string.Empty);
        }

        private static FileIniDataParser CreateParser()
        {
            FileIniDataParser parser = new FileIniDataParser();
            parser.Parser.Configuration.CaseInsensitive = true;
            parser.Parser.Configuration.AssigmentSpacer = string.Empty;
            return parser;
        }
    }
}
