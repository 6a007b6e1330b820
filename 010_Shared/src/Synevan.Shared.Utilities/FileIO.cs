using System;
using System.IO;
using System.Reflection;

namespace Synevan.Shared.Utilities
{
    /// <summary>
    /// The application's folder and its temporary files (a folder named after the application in the user's temp folder).
    /// </summary>
    public static class FileIO
    {
        /// <summary>
        /// GetEntryAssembly can be null, and this library's own assembly is then used.
        /// </summary>
        public static string AppFolder => Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? typeof(FileIO).Assembly).Location);

        private static string TempFolder => Path.Combine(Path.GetTempPath(), (Assembly.GetEntryAssembly() ?? typeof(FileIO).Assembly).GetName().Name);

        /// <summary>Path of a temporary file or folder; names may use '\' as the folder separator.</summary>
        public static string TempFile(string name)
        {
            // For example, "logs\a.txt" becomes TempFolder/logs/a.txt on platforms using '/'.
            return Path.Combine(TempFolder, name.Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>Path of a temporary file whose folder exists.</summary>
        public static string MakeTempFile(string name)
        {
            var file = TempFile(name);
            // Creates any missing folders in the path; an existing folder is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            return file;
        }

        public static void TryDeleteFile(params string[] files)
        {
            foreach (var file in files)
            {
                try
                {
                    // Deleting a file that is missing does not throw; any other failure is ignored
                    // and the loop continues.
                    File.Delete(file);
                }
                catch (Exception)
                {
                    // in use or gone: left as it is
                }
            }
        }
    }
}
