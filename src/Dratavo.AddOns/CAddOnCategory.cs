/*
 * Category name of an add-on, serializable both binary and as a data contract.
 */
using System;
using System.Runtime.Serialization;

namespace Dratavo.AddOns
{
	[Serializable]
	[DataContract]
	public class CAddOnCategory
	{
		[DataMember] public string Name { get; set; }
	}
}
