/*
 * Describes one downloadable file of an add-on as a data contract, and also allows BinaryFormatter
 * storage through the Serializable attribute.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Dratavo.AddOns
{
	[Serializable]
	[DataContract]
	public class CAddOnFile
	{
		[DataMember] public int Id { get; set; }
		[DataMember] public string FileName { get; set; }
		[DataMember] public DateTime FileDate { get; set; }
		[DataMember] public EFileType ReleaseType { get; set; }
		[DataMember] public EFileStatus FileStatus { get; set; }
		[DataMember] public string DownloadURL { get; set; }
		[DataMember] public bool IsAlternate { get; set; }
		[DataMember] public int AlternateFileId { get; set; }
		[DataMember] public bool IsAvailable { get; set; }
		[DataMember] public List<CAddOnModule> Modules { get; set; }
		/// <summary>May be null when the file has no dependencies.</summary>
		[DataMember] public List<CAddOnFileDependency> Dependencies { get; set; }

		/// <summary>
		/// Both BinaryFormatter and DataContractSerializer call this method after they fill in the
		/// object.
		/// </summary>
		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			// An absent modules list becomes an empty list, so code can enumerate Modules without
			// a null check; Dependencies gets no such default.
			if (Modules == null) Modules = new List<CAddOnModule>();
		}
	}
}
