/*
 * Writes a list of chosen add-ons to an XML pack file named after the pack, with extension .ccip,
 * in the user's personal folder. SavePack refuses more than MaxAddonsPerPack entries and never
 * overwrites an existing file, returning a distinct ESavePackResult for each case. On success it
 * records the folder used in LastSavePath.
 */
using System.Collections.Generic;
using Dratavo.AddOns;
using System.IO;
using System.Xml.Serialization;
using System.Windows;
using Dratavo.FenlaLia.Enumerations;

namespace Dratavo.FenlaLia.Common
{
    public static class CPackManager
    {
        private const int MAX_ADDONS_PER_PACK = 100;
        
        public static string LastSavePath { get; set; }
        public static int MaxAddonsPerPack { get { return MAX_ADDONS_PER_PACK; } }
        
        public static ESavePackResult SavePack(string name, bool useLatestFile, List<CBrowseableAddOn> addons)
        {
            // Checked before touching the disk: 101 add-ons return ExceedsMaximumAddOns, while
            // exactly 100 is allowed.
            if (addons.Count > MAX_ADDONS_PER_PACK)
            {
                return ESavePackResult.ExceedsMaximumAddOns;
            }

            string path = CUtility.PersonalPath;
            string fullPath = Path.Combine(path, name + ".ccip");

            if (System.IO.File.Exists(fullPath))
            {
                return ESavePackResult.FileAlreadyExists;
            }

            CPackedAddOnList packList = new CPackedAddOnList();
            CPackedAddOn pa;
            foreach (CBrowseableAddOn bAddOn in addons)
            {
                pa = new CPackedAddOn();
                pa.ID = bAddOn.Id;
                if (!useLatestFile)
                {
                    pa.FileID = bAddOn.LatestFile.Id;
                }
                else
                {
                    pa.FileID = 0;
                }

                packList.Projects.Add(pa);
            }

            // The whole CPackedAddOnList is serialized as XML into the newly created file.
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(CPackedAddOnList));
            using (TextWriter TxtWriter = new StreamWriter(fullPath))
            {
                serializer.Serialize(TxtWriter, packList);
                TxtWriter.Close();
            }

            // Holds the folder, not the file path, and is set only after the write has finished.
            LastSavePath = path;

            return ESavePackResult.Success;
        }
    }
}
