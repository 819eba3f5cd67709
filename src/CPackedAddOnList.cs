using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dratavo.FenlaLia.Common
{
	/// <summary>
	/// A saved pack, written as &lt;package&gt;&lt;project id="…" file="…"/&gt;&lt;/package&gt;.
	/// </summary>
	[XmlRoot("package")]
	public class CPackedAddOnList
	{
		public CPackedAddOnList()
		{
			Projects = new List<CPackedAddOn>();
		}

		[XmlElement("project")]
		public List<CPackedAddOn> Projects { get; set; }
	}
}
