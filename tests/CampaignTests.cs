using System.IO;
using Dratavo.Extensions;
using Dratavo.FenlaLia.Common;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class CampaignTests
	{
		/// <summary>
		/// The active campaign reaches a free user; a premium user sees none. (Applying its theme is WPF: under
		/// Mono ThemeManager does not load, UpdateCache logs that after the campaign is taken.)
		/// </summary>
		[Fact]
		public void ActiveCampaignIsShownToFreeUsersOnly()
		{
			try
			{
				Assert.True(Client.SignIn(Client.FreeUser, Client.FreePassword).IsSuccessful);
				CCampaignManager.Instance.UpdateCache();
				Assert.Equal("harvest", CCampaignManager.Instance.ActiveCampaign.ThemeToken);

				Assert.True(Client.SignIn().IsSuccessful);
				CCampaignManager.Instance.UpdateCache();
				Assert.False(CCampaignManager.Instance.HasActiveCampaign);
			}
			finally
			{
				Client.SignIn();
			}
		}

		/// <summary>
		/// A cached theme pack whose hash differs from the service's is downloaded again, checked and copied to
		/// the data folder; one that matches is not downloaded.
		/// </summary>
		[Fact]
		public void ThemePackIsDownloadedWhenItsHashDiffers()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			string cached = CThemePackManager.Instance.ThemePackFilename;
			File.WriteAllText(cached, "an older pack");
			int downloads = ProfileTests.StubLog("feed/ThemePack.zip").Length;

			CThemePackManager.Instance.UpdateCache();
			string hash = CServiceProxy.Instance.TryCall(svc => svc.GetThemePackHash());
			Assert.Equal(hash, File.ReadAllBytes(cached).ComputeHash());
			Assert.Equal(downloads + 1, ProfileTests.StubLog("feed/ThemePack.zip").Length);

			CThemePackManager.Instance.UpdateCache();
			Assert.Equal(downloads + 1, ProfileTests.StubLog("feed/ThemePack.zip").Length);
		}
	}
}
