namespace IXRARIX.ExamServer.Helpers
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public static class FileHelper
    {
        /// <summary>
        /// Deletes the folder with everything in it; a missing folder is no error.
        /// </summary>
        public static void DeleteFolder(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// Full paths of every file under the folder, subfolders included; empty when it is missing.
        /// </summary>
        public static List<string> ListAllFiles(string path)
        {
            if (!Directory.Exists(path))
            {
                return new List<string>();
            }
            return Directory.GetFiles(path, "*", SearchOption.AllDirectories).ToList();
        }
    }
}
