namespace Dratavo.ClientService.Models
{
	/// <summary>Game and add-on slugs read from a working copy's repository URL.</summary>
	public class CRepositoryHint
	{
		public string AddonSlug { get; set; }
		public string GameSlug { get; set; }
	}
}
