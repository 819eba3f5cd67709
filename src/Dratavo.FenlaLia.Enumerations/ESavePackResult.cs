/*
 * Pack save outcomes 0 to 2, Success being the zero default.
 */
namespace Dratavo.FenlaLia.Enumerations
{
	public enum ESavePackResult
	{
		Success,
		ExceedsMaximumAddOns,
		FileAlreadyExists
	}
}
