/*
 * Each call reads the whole file into a list of lines, works on that list and, for Write, saves it
 * back. No state is kept between calls apart from the path, and a missing file reads as empty.
 * keyIndex finds a key by walking the lines and tracking whether the last header seen is the
 * wanted section; both Read and Write use it. Write puts a new key at the end of its section's
 * block, or appends a new section at the end of the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DraraRia
{
    /// <summary>
    /// Reads and writes "key=value" lines under "[section]" headers of an .ini file. Section and
    /// key names are matched without regard to case.
    /// </summary>
    public class IniFile
    {
        private readonly string path;

        public IniFile(string iniPath)
        {
            // The path is made absolute once, so a later change of the working directory does not
            // move the file.
            path = Path.GetFullPath(iniPath);
        }

        public bool KeyExists(string key, string section)
        {
            return Read(key, section) != null;
        }

        /// <summary>
        /// Returns null when the key is not in the section.
        /// </summary>
        public string Read(string key, string section)
        {
            List<string> lines = readLines();
            int index = keyIndex(lines, key, section);
            // The value is everything after the first '=', trimmed: "Port = COM3" reads as "COM3",
            // and "a=b=c" read under key a gives "b=c". An empty value gives "" rather than null,
            // so KeyExists is true for it.
            return index < 0 ? null : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        public void Write(string key, string value, string section)
        {
            List<string> lines = readLines();
            // An existing line is replaced whole by key=value with no spaces, using the caller's
            // spelling of the key.
            string line = key + "=" + value;
            int index = keyIndex(lines, key, section);
            if (index >= 0)
            {
                lines[index] = line;
            }
            else
            {
                int header = lines.FindIndex(l => isSection(l, section));
                if (header < 0)
                {
                    lines.Add("[" + section + "]");
                    lines.Add(line);
                }
                else
                {
                    // The key goes just before the next header, after anything else in the
                    // section. For example, writing y to [A] in ["[A]","x=1","[B]"] inserts it at
                    // index 2.
                    int end = lines.FindIndex(header + 1, l => l.TrimStart().StartsWith("["));
                    lines.Insert(end < 0 ? lines.Count : end, line);
                }
            }
            File.WriteAllLines(path, lines);
        }

        private List<string> readLines()
        {
            // A missing file reads as no lines, and the first Write creates it.
            return File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        }

        private static bool isSection(string line, string section)
        {
            return string.Equals(line.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase);
        }

        private static int keyIndex(List<string> lines, string key, string section)
        {
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("["))
                {
                    // A repeated header turns inSection on again, so keys under it are still
                    // found. Lines before the first header belong to no section.
                    inSection = isSection(line, section);
                }
                else if (inSection && line.Contains("=") &&
                         string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
