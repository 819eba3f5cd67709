using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Dratavo.ClientService.Models
{
	/// <summary>A sync group: one game's add-on set shared by game instances on several computers.</summary>
	[DataContract]
	public class CSyncedGameInstance
	{
		[DataMember] public int InstanceID { get; set; }
		[DataMember] public int GameID { get; set; }
		[DataMember] public List<CSyncedComputer> Computers { get; set; }
		[DataMember] public List<CSyncedAddon> Addons { get; set; }
		/// <summary>DateTime.MinValue when no backup was ever uploaded.</summary>
		[DataMember] public DateTime LastBackupDate { get; set; }
		[DataMember] public long LastBackupFingerprint { get; set; }
		[DataMember] public int LastBackupScreenWidth { get; set; }
		[DataMember] public int LastBackupScreenHeight { get; set; }

		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			if (Computers == null) Computers = new List<CSyncedComputer>();
			if (Addons == null) Addons = new List<CSyncedAddon>();
		}
	}
}
