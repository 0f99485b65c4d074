using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Help
{
    /// <summary>
    /// Finds and names the .aps safe files of a folder.
    /// </summary>
    public static class PathHelper
    {
        /// <summary>
        /// The folder's safe files; a missing or null folder gives an empty list.
        /// </summary>
        public static IList<Uri> GetAllSafeFileNames(string folder)
        {
            if (folder == null || !Directory.Exists(folder))
                return new List<Uri>();
            return Directory.GetFiles(folder, "*.aps").Select(file => new Uri(Path.GetFullPath(file))).ToList();
        }

        /// <summary>
        /// The file of a new safe: its name with characters a file name can't hold replaced, and
        /// name_2.aps, name_3.aps and so on where the name is taken.
        /// </summary>
        public static Uri GetPathToFile(string folder, string safeName)
        {
            var name = string.Join("_", safeName.Split(Path.GetInvalidFileNameChars()));
            var path = Path.Combine(folder, name + ".aps");
            for (int number = 2; File.Exists(path); number++)
                path = Path.Combine(folder, name + "_" + number + ".aps");
            return new Uri(Path.GetFullPath(path));
        }

        public static bool FilesDoEqual(FileInfo first, FileInfo second)
        {
            return first.Length == second.Length && File.ReadAllBytes(first.FullName).SequenceEqual(File.ReadAllBytes(second.FullName));
        }
    }
}
