/*
 * Small file-system and string helpers: a write test that creates and deletes a probe file in a
 * folder, a path builder that returns an absolute path and reports whether the file is there, and
 * a byte-wise rotation of two ASCII ranges in a string.
 */
using System;
using System.IO;
using System.Text;

namespace ValdeVex.Common
{
    static class Helpers
    {
        /// <summary>
        /// Returns true if specified file folder is writable
        /// </summary>
        /// <param name="fileFolder">Full path to file folder</param>
        /// <returns>TRUE if writable</returns>
        public static bool IsWritable(String fileFolder)
        {
            bool retVal = false;
            const String testString = "test";
            const String fileName = "QqQqQqQq.txt"; // random unlikely filename
            String testFile = Path.Combine(fileFolder, fileName);

            try
            {
                // If there wasn't a permissions problem when trying to
                // delete, there will be when writing to the file
                if (File.Exists(testFile))
                    File.Delete(testFile);
                // Any exception, such as a missing folder or denied access, makes the result
                // false; a probe file that already existed is deleted first.
                File.WriteAllText(testFile, testString);
                retVal = File.Exists(testFile);
                if (retVal)
                    File.Delete(testFile);
            }
            catch
            {
                retVal = false;
            }

            return retVal;
        }


        public static bool VerifyPath(string folder, string filename, ref string fullPath)
        {
            bool retVal = false;
            // A relative folder resolves against the current directory, and fullPath is set even
            // when the result is false.
            fullPath = Path.GetFullPath(Path.Combine(folder, filename));
            if (File.Exists(fullPath))
            {
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Null or empty input is returned unchanged. Bytes 35 to 90 are rotated by 28 within a
        /// 56-value range, bytes 93 to 126 by 17 within a 34-value range, and other bytes pass
        /// through. Example: 35 becomes 63, and 90 becomes 35 + (55 + 28) % 56 = 62.
        /// </summary>
        public static void Rot2817(string value, out string outString)
        {
            if (string.IsNullOrEmpty(value))
            {
                outString = value;
                return;
            }

            const byte rotValueUpper = 28;
            const byte rotValueLower = 17;
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            for (int index = 0; index < bytes.Length; ++index)
            {
                if (bytes[index] >= 35 && bytes[index] <= 90)
                {
                    bytes[index] = (byte)(35 + (bytes[index] - 35 + rotValueUpper) % 56);
                }
                else if (bytes[index] >= 93 && bytes[index] <= 126)
                {
                    bytes[index] = (byte)(93 + (bytes[index] - 93 + rotValueLower) % 34);
                }
            }
            outString = Encoding.UTF8.GetString(bytes);
        }
    }
}
