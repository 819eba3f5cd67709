using System.Xml.Serialization;

namespace Dratavo.FenlaLia.Common
{
	public class CPackedAddOn
	{
		[XmlAttribute("id")]
		public int ID { get; set; }

		/// <summary>
		/// 0 means the latest file.
		/// </summary>
		[XmlAttribute("file")]
		public int FileID { get; set; }
	}
}
