/*
 * Recognizes a repository metadata folder by its name and pulls a game slug and an addon slug out
 * of the remote URL stored in that folder's config file. GetRepositoryHint picks the file name and
 * pattern for the folder type, getRepositoryHint reads the file and applies the pattern, and the
 * three static regexes hold one pattern per repository type.
 */
namespace Dratavo.FenlaLia.Common
{
    using Dratavo.ClientService.Models;
    using System.IO;
    using System.Text.RegularExpressions;
    using System;

    public static class CRepositoryHelper
    {
        #region Utilities
        /// <summary>
        /// The switch compares the exact folder name, so any other name, including one cased
        /// differently, yields null.
        /// </summary>
        public static CRepositoryHint GetRepositoryHint(DirectoryInfo folder)
        {
            switch (folder.Name)
            {
                case ".svn":
                    return getRepositoryHint(folder, "entries", sUrlRegex_SVN);
                case ".git":
                    return getRepositoryHint(folder, "config", sUrlRegex_GIT);
                case ".hg":
                    return getRepositoryHint(folder, "hgrc", sUrlRegex_HG);
            }
            return null;
        }

        /// <summary>
        /// Reads only the first file matching filename in the folder itself, and returns null when
        /// there is no such file or the pattern finds no URL. File and I/O errors are not caught
        /// here and reach the caller.
        /// </summary>
        public static CRepositoryHint getRepositoryHint(DirectoryInfo folder, string filename, Regex parser)
        {
            // get all the files in the folder
            FileInfo[] possibilities = folder.GetFiles(filename, SearchOption.TopDirectoryOnly);
            if (possibilities.Length == 0)
            {
                return null;
            }

            // Get the first file it finds
            FileInfo info = possibilities[0];

            // Get the data
            string data = null;
            using (StreamReader reader = new StreamReader(info.FullName))
            {
                data = reader.ReadToEnd();
            }

            // Parse it
            Match match = parser.Match(data);
            // On a match, both named groups are lowercased into the hint, and an empty group gives
            // an empty slug rather than null.
            if (!match.Success)
            {
                return null;
            }

            // Done!
            return new CRepositoryHint
            {
                AddonSlug = match.Groups["addonSlug"].Value.ToLowerInvariant(),
                GameSlug = match.Groups["gameSlug"].Value.ToLowerInvariant()
            };
        }
        #endregion

        //--------------------------------------
        // PARSING MEMBERS
        //--------------------------------------
        #region Parsing Members
        private static Regex sUrlRegex_SVN = new Regex(@"(svn|svn\+ssh)://.*?\.(curseforge|wowace)\.(com|net)/(?'gameSlug'.*?)/(?'addonSlug'.*?)/mainline/trunk$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
        /// <summary>
        /// Multiline lets $ match at each line end, so the URL must end its line with the
        /// repository suffix. The lazy groups take the path segment right after the host as
        /// gameSlug and the next one as addonSlug.
        /// </summary>
        private static Regex sUrlRegex_GIT = new Regex(@"(git://|git@).*?\.(curseforge|wowace)\.(com|net)(/|:)(?'gameSlug'.*?)/(?'addonSlug'.*?)/mainline\.git$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
        private static Regex sUrlRegex_HG = new Regex(@"(ssh|http)://.*?hg\.(curseforge|wowace)\.(com|net)(/|:)(?'gameSlug'.*?)/(?'addonSlug'.*?)/mainline$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
        #endregion
    }
}
