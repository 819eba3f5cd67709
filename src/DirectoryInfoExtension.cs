/*
 * Detects version-control working-copy folders (.svn, .git, .hg) directly inside a directory. Each
 * of the three methods probes the same names in the same order and stops at the first one that
 * exists. They differ only in returning a flag, the folder, or both.
 */
using System;
using System.IO;

namespace Dratavo.FenlaLia.Common
{
    public static class DirectoryInfoExtension
    {
        /// <summary>
        /// Order matters: if a directory contains both .svn and .git, every method reports .svn.
        /// </summary>
        private static readonly String[] _workingCopyFolders = { ".svn", ".git", ".hg" };

        /// <summary>
        /// Only the directory itself is checked, not its parents. matchingFolder is null whenever
        /// the result is false.
        /// </summary>
        public static Boolean ContainsRepoFolder(this DirectoryInfo di, out DirectoryInfo matchingFolder)
        {
            foreach (string folder in _workingCopyFolders)
            {
                string svnPath = Path.Combine(di.FullName, folder);
                if (Directory.Exists(svnPath))
                {
                    matchingFolder = new DirectoryInfo(svnPath);
                    return true;
                }
            }

            matchingFolder = null;
            return false;
        }

        /// <summary>
        /// Returns null when none of the folder names exists.
        /// </summary>
        public static DirectoryInfo GetRepoFolder(this DirectoryInfo di)
        {
            foreach (string folder in _workingCopyFolders)
            {
                string svnPath = Path.Combine(di.FullName, folder);
                if (Directory.Exists(svnPath))
                {
                    return new DirectoryInfo(svnPath);
                }
            }

            return null;
        }

        public static Boolean ContainsRepoFolder(this DirectoryInfo di)
        {
            foreach (string folder in _workingCopyFolders)
            {
                string svnPath = Path.Combine(di.FullName, folder);
                if (Directory.Exists(svnPath))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
