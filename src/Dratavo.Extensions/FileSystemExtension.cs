using System;
using System.Collections.Generic;
using System.IO;

namespace Dratavo.Extensions
{
    public static class FileSystemExtension
    {
        /// <summary>
        /// The files matching any of the ';'-separated patterns in filter, each file once.
        /// </summary>
        public static IEnumerable<FileInfo> GetMatchingFiles(this DirectoryInfo dir, string filter, SearchOption option)
        {
            List<FileInfo> files = new List<FileInfo>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in filter.Split(';'))
            {
                string pattern = part.Trim();
                if (pattern.Length == 0) continue;
                foreach (FileInfo file in dir.GetFiles(pattern, option))
                {
                    if (seen.Add(file.FullName)) files.Add(file);
                }
            }
            return files;
        }

        /// <summary>
        /// The file's path below root, without a leading separator; the full path if it is not below root.
        /// </summary>
        public static string GetRelativePath(this FileInfo file, DirectoryInfo root)
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string rootPath = root.FullName.TrimEnd(separators);
            string fullPath = file.FullName;
            if (fullPath.Length > rootPath.Length && fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)
                && Array.IndexOf(separators, fullPath[rootPath.Length]) >= 0)
            {
                return fullPath.Substring(rootPath.Length).TrimStart(separators);
            }
            return fullPath;
        }
    }
}
