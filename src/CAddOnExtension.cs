/*
 * Chooses which file of an add-on to install. The newest available, non-alternate file that passes
 * the release-type filter wins. When nothing qualifies, the add-on's default file can be used
 * instead. A linked alternate file then replaces the choice if the caller prefers alternates and
 * that alternate is available.
 */
using System;
using System.Linq;
using Dratavo.AddOns;
using Dratavo.FenlaLia.Enumerations;

namespace Dratavo.FenlaLia.Common
{
    public static class CAddOnExtension
    {
        public static CAddOnFile GetLatestFile(this CAddOn addon, EFileType releasePreference, Boolean alternatePreference, Boolean acceptAny)
        {
            CAddOnFile latestFile = null;
            foreach (CAddOnFile file in addon.LatestFiles)
            {
                // Alternate files are never picked in this loop; they can only be reached through
                // the AlternateFileId link of the chosen file further down.
                if (file == null || !file.IsAvailable || file.IsAlternate || !file.IsAcceptable(releasePreference))
                {
                    continue; // Its not an acceptable version
                }

                // The date comparison is strictly greater, so of two files with the same date the
                // one listed first is kept.
                if (latestFile == null || file.FileDate > latestFile.FileDate)
                {
                    latestFile = file;
                }
            }

            // The default file skips the availability and release-preference checks applied in the
            // loop.
            if (acceptAny && latestFile == null)
            {
                latestFile = addon.DefaultFile;
            }

            if (latestFile != null)
            {
                // Check if the file has an alternate version
                if (alternatePreference && latestFile.AlternateFileId != 0)
                {
                    // Check if the alternate version is available
                    CAddOnFile alternateFile = addon.LatestFiles.FirstOrDefault(p => p != null && p.Id == latestFile.AlternateFileId);
                    // If the alternate is missing or unavailable, the primary choice is returned
                    // unchanged rather than null.
                    if (alternateFile != null && alternateFile.IsAvailable)
                    {
                        latestFile = alternateFile;
                    }
                }

                return latestFile;
            }

            return null;
        }
    }
}
