using System;
using System.IO;

namespace DraraRia
{
    static class PrerequisitesCheck
    {
        /// <summary>
        /// Check whether LMFlash.exe exists and its folder is writable.
        /// </summary>
        /// <param name="_folder">Folder containing LMFlash.exe</param>
        /// <returns>True - LMFlash found and writable, false - not found or not writable.</returns>
        public static bool LMFlashFolder(string _folder)
        {
            bool retVal = false;

            // A missing folder throws rather than returning false; only a missing LMFlash.exe or a
            // folder that cannot be written gives false.
            if(Directory.Exists(_folder) == false)
                throw new ArgumentException("LMFlash folder is invalid: " + _folder);

            string LMFlashPath = Path.Combine(_folder, "LMFlash.exe");
            bool folderIsWritable = ValdeVex.Common.Helpers.IsWritable(_folder);

            if (File.Exists(LMFlashPath) && folderIsWritable)
                retVal = true;

            return retVal;
        }

        /// <summary>
        /// Check whether the folder as specified exists
        /// </summary>
        /// <param name="Folder">Path to folder</param>
        /// <returns>true=exists</returns>
        public static bool FolderExists(string Folder)
        {
            // This returns false for a null or empty path as well, because Directory.Exists does
            // not throw for those.
            if (!Directory.Exists(Folder))
            {
                return false;
            }

            return true;
        }

        public static bool FileExists(string filePath)
        {
            bool retVal = false;

            // This never returns false: a missing file throws ArgumentException instead.
            if (File.Exists(filePath) == false)
                throw new ArgumentException("File is not found: " + filePath);

                retVal = true;

            return retVal;
        }
    }
}
