/*
 * Keeps application settings in an .ini file, creating the file's folder and default entries on
 * construction and writing each change back as soon as a property is set. The constructor makes
 * sure the Application/AppName and FileSave/FilePath keys exist. The FilePath and filePath
 * properties share one cached value and read and write it through the same key.
 */
using System;
using System.IO;
using System.Reflection;

namespace DraraRia
{
    /// <summary>
    /// Application setting .ini file services
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Application's .ini file
        /// </summary>
        private IniFile iniSettings;

        private string _filePathString;

        private string _iniPath;

        public AppSettings(string settingsPath = null)
        {
            // Name of the assembly whose code called this constructor; it names the settings
            // folder and is stored as the AppName entry.
            var appName = System.Reflection.Assembly.GetCallingAssembly().GetName().Name;

            if (settingsPath == null)
            {
                // With no path given, the file is ValdeVex.ini inside a subfolder of the user's
                // local application data folder, named after the calling assembly.
                settingsPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName);
                System.IO.Directory.CreateDirectory(settingsPath);
                // _iniPath is set only on this branch, so when a path is passed in, SettingsPath
                // and path return null.
                _iniPath = settingsPath;
                settingsPath = System.IO.Path.Combine(settingsPath, "ValdeVex.ini");
            }
            iniSettings = new IniFile(settingsPath ?? _iniPath);
            if (!iniSettings.KeyExists("AppName", "Application"))
            {
                iniSettings.Write("AppName", appName, "Application");
            }
            // A stored FilePath is used as it is; otherwise C:\ becomes the default and is written
            // to the file at once.
            if (iniSettings.KeyExists("FilePath", "FileSave"))
            {
                _filePathString = iniSettings.Read("FilePath", "FileSave");
            }
            else
            {
                _filePathString = "C:\\";
                iniSettings.Write("FilePath", _filePathString, "FileSave");
            }
           
        }

        ~AppSettings()
        {
        }

        public string FilePath
        {
            get { return _filePathString; }

            set
            {
                _filePathString = value;
                iniSettings.Write("FilePath", _filePathString, "FileSave");
            }
        }
        /// <summary>
        /// Path where settings files are stored
        /// </summary>
        public string SettingsPath
        {
            get
            {
                return this._iniPath;
            }
        }
        public string path
        {
            get
            {
                return this._iniPath;
            }
        }
        public string filePath
        {
            get
            {
                return _filePathString;
            }

            set
            {
                _filePathString = value;
                iniSettings.Write("FilePath", _filePathString, "FileSave");
            }
        }
    }
}
