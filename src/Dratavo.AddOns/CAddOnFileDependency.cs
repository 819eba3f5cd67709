/*
 * Links a file to an add-on it depends on, with the dependency kind.
 */
using System;
using System.Runtime.Serialization;

namespace Dratavo.AddOns
{
	[Serializable]
	[DataContract]
	public class CAddOnFileDependency
	{
		[DataMember] public int AddOnId { get; set; }
		[DataMember] public EDependencyType Type { get; set; }
	}
}
