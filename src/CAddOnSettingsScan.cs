/*
 * Records one file's relative path, its fingerprint and the UTC time the record was made.
 * IsExpired resolves the path against a root folder and reports the file as changed when its
 * creation or last-write time is later than that timestamp.
 */
using System;
using System.Security.Cryptography;
using Dratavo.AddOns;
using System.IO;
using System.Xml.Serialization;
using System.ServiceModel;
using System.Windows;
using Dratavo.FenlaLia.Enumerations;

namespace Dratavo.FenlaLia.Common
{
    [Serializable]
    public class CAddOnSettingsScan
    {
        public DateTime Timestamp { get; set; }
        public string RelativePath { get; set; }
        public long Fingerprint { get; set; }

        public FileInfo GetFullPath(DirectoryInfo rootPath)
        {
            return new FileInfo(Path.Combine(rootPath.FullName, RelativePath));
        }

        public bool IsExpired(DirectoryInfo rootPath)
        {
            FileInfo file = GetFullPath(rootPath);
            if (file.CreationTimeUtc > Timestamp ||
                    file.LastWriteTimeUtc > Timestamp)
            {
                return true;
            }

            return false;
        }

        public CAddOnSettingsScan()
        {

        }

        public CAddOnSettingsScan(string relativePath, long fingerprint)
        {
            RelativePath = relativePath;
            Fingerprint = fingerprint;
            // Taken in UTC so it compares directly with CreationTimeUtc and LastWriteTimeUtc in
            // IsExpired; the parameterless constructor leaves it at DateTime.MinValue, so
            // IsExpired then reports true.
            Timestamp = DateTime.UtcNow;
        }
    }
}
