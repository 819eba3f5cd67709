using System.Runtime.Serialization;

namespace Dratavo.ClientService.Models
{
	/// <summary>An install, update or uninstall done on this computer, to be replayed by the group's other computers.</summary>
	[DataContract]
	public class CSyncTransaction
	{
		public CSyncTransaction(ESyncTransactionType type, int addonID, int fileID)
		{
			Type = type;
			AddonID = addonID;
			FileID = fileID;
		}

		[DataMember] public ESyncTransactionType Type { get; set; }
		[DataMember] public int AddonID { get; set; }
		/// <summary>0 for an uninstallation.</summary>
		[DataMember] public int FileID { get; set; }
	}
}
