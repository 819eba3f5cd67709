using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Dratavo.AddOns
{
	[Serializable]
	[DataContract]
	public class CAddOn
	{
		// The service caches add-on results for up to two hours, so a local copy expires after that.
		private static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(2);

		[DataMember] public int Id { get; set; }
		[DataMember] public string Name { get; set; }
		[DataMember] public string Summary { get; set; }
		[DataMember] public int Rating { get; set; }
		[DataMember] public string PrimaryAuthorName { get; set; }
		[DataMember] public List<CAddOnAuthor> Authors { get; set; }
		[DataMember] public List<CAddOnCategory> Categories { get; set; }
		[DataMember] public int PrimaryCategoryId { get; set; }
		[DataMember] public EProjectStatus Status { get; set; }
		[DataMember] public List<CAddOnFile> LatestFiles { get; set; }
		[DataMember] public CAddOnFile DefaultFile { get; set; }
		[DataMember] public int GameId { get; set; }

		/// <summary>Client-side: when this copy was last stored in the local add-on cache (UTC).</summary>
		public DateTime CacheDate { get; set; }

		public bool IsCacheExpired
		{
			get { return CacheDate == DateTime.MinValue || DateTime.UtcNow - CacheDate > CacheLifetime; }
		}

		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			if (Authors == null) Authors = new List<CAddOnAuthor>();
			if (Categories == null) Categories = new List<CAddOnCategory>();
			if (LatestFiles == null) LatestFiles = new List<CAddOnFile>();
		}
	}
}
