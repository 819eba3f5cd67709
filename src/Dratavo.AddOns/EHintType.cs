/*
 * The two kinds of CGameDetectionHint, deciding how HintPath and HintKey are read.
 */
namespace Dratavo.AddOns
{
	public enum EHintType
	{
		Registry,
		FilePath
	}
}
