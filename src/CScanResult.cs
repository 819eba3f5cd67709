using System;
using System.Collections.Generic;
using System.IO;
using Dratavo.AddOns;

namespace Dratavo.FenlaLia.Common
{
	/// <summary>
	/// The outcome of fingerprinting one add-on folder, kept between scans.
	/// </summary>
	[Serializable]
	public class CScanResult
	{
		private static readonly TimeSpan QueryLifetime = TimeSpan.FromDays(1);
		private DateTime _lastQueryUtc = DateTime.MinValue;

		public CScanResult(DirectoryInfo folder)
		{
			Foldername = folder.Name;
			Timestamp = DateTime.UtcNow;
			LastWriteTimeUtc = folder.LastWriteTimeUtc;
		}

		public EScanResultStatus Status { get; set; }
		public string Foldername { get; set; }
		public DateTime Timestamp { get; set; }
		public DateTime LastWriteTimeUtc { get; set; }
		public int FileCount { get; set; }
		public long FileDateHash { get; set; }
		public List<long> IndividualFingerprints { get; set; }
		public long Fingerprint { get; set; }

		/// <summary>
		/// True when the services were not asked about this folder within a day; answering true
		/// stamps the query time, so a new result answers true once.
		/// </summary>
		public bool IsQueryExpired
		{
			get
			{
				if (DateTime.UtcNow - _lastQueryUtc < QueryLifetime) return false;
				_lastQueryUtc = DateTime.UtcNow;
				return true;
			}
		}

		public bool ContainsRepoFolder(DirectoryInfo addOnPath)
		{
			return new DirectoryInfo(Path.Combine(addOnPath.FullName, Foldername)).ContainsRepoFolder();
		}

		public DirectoryInfo GetRepoFolder(DirectoryInfo addOnPath)
		{
			return new DirectoryInfo(Path.Combine(addOnPath.FullName, Foldername)).GetRepoFolder();
		}
	}
}
