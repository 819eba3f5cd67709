using System;
using System.IO;
using Dratavo.ClientService.Models;
using Dratavo.FenlaLia.Common;
using Dratavo.FenlaLia.Common.ClientRegistrationService;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class RegistrationTests
	{
		/// <summary>
		/// Through the registration client (no sign-in needed): a free name registers once and is taken afterwards, a taken name
		/// does not register; the cache file dates are those of the service's feeds.
		/// </summary>
		[Fact]
		public void RegistrationServiceRegistersFreeNamesAndDatesTheFeeds()
		{
			Assert.Contains("Startup passed", Client.Startup);
			string name = "newcomer" + CUtility.UniqueNumber;
			using (CClientRegistrationServiceClient client = CServiceProxy.GetRegistrationServiceClient())
			{
				Assert.False(client.IsUsernameAvailable(Client.PremiumUser));
				Assert.True(client.IsUsernameAvailable(name));
				CRegisterUserResult registered = client.RegisterUser(name, "Secret!42", "New", "Comer", "2000-01-01", "x", "DE", "", "", name + "@mail.example", false);
				Assert.True(registered.IsSuccessful, registered.Message);
				Assert.True(registered.UserID > 1002);
				Assert.False(client.IsUsernameAvailable(name));
				Assert.False(client.RegisterUser(name, "Secret!42", "", "", "", "", "", "", "", "other@mail.example", false).IsSuccessful);

				string data = Environment.GetEnvironmentVariable("FENLALIA_STUBS_DATA");
				Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(data, "games.xml")), client.GetCacheFileDate(ECacheFileType.Game).ToUniversalTime());
				Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(data, "categories.xml")), client.GetCacheFileDate(ECacheFileType.Category).ToUniversalTime());
			}
		}
	}
}
