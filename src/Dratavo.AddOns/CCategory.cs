using System;
using System.Collections.Generic;
using System.Drawing;

namespace Dratavo.AddOns
{
	[Serializable]
	public class CCategory
	{
		/// <summary>0 is the "All" category.</summary>
		public int Id { get; set; }
		/// <summary>Null for a top-level category.</summary>
		public int? ParentId { get; set; }
		public List<int> GameIDs { get; set; }
		public string Name { get; set; }
		public Bitmap Icon { get; set; }
	}
}
