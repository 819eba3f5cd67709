using System.Collections.Generic;
using System.Linq;
using Dratavo.AddOns;
using Dratavo.FenlaLia.Common;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class CategoryTests
	{
		/// <summary>
		/// A game's categories list "All" first, then each top-level category by name followed by its children by
		/// name; categories of other games are left out.
		/// </summary>
		[Fact]
		public void GameCategoriesListAllThenTopLevelEachWithItsChildren()
		{
			CGame game = Client.FeedGame(1);
			// A database of its own, filled as the feed loads it (its data list), ordered as Initialize does.
			CCategoryDatabase database = new CCategoryDatabase();
			List<int> games = CGameDatabase.Instance.Games.Select(p => p.ID).ToList();
			database.Categories.AddRange(new[]
			{
				new CCategory { Id = 10, Name = "Zones", GameIDs = new List<int> { game.ID } },
				new CCategory { Id = 11, ParentId = 10, Name = "Raids", GameIDs = new List<int> { game.ID } },
				new CCategory { Id = 12, ParentId = 10, Name = "Maps", GameIDs = new List<int> { game.ID } },
				new CCategory { Id = 0, Name = "All", GameIDs = games },
				new CCategory { Id = 20, Name = "Bags", GameIDs = new List<int> { game.ID } },
				new CCategory { Id = 21, ParentId = 20, Name = "Sorting", GameIDs = new List<int> { game.ID } },
				new CCategory { Id = 30, Name = "Arena", GameIDs = new List<int> { 9999 } }
			});
			Assert.True(database.CreateOrderedCategoryList());
			Assert.Equal(new[] { "All", "Bags", "Sorting", "Zones", "Maps", "Raids" }, database.GetAllByGameID(game.ID).Select(p => p.Name));
		}

		/// <summary>
		/// The categories the startup loads from the service's feed are listed that way for each game.
		/// </summary>
		[Fact]
		public void StartupLoadsTheCategoryFeedInThatOrder()
		{
			Assert.Contains("Startup passed", Client.Startup);
			Assert.Equal(new[] { "All", "Combat", "Damage Meters", "Unit Frames", "Libraries", "Map & Minimap", "Quests" },
				CCategoryDatabase.Instance.GetAllByGameID(1).Select(p => p.Name));
			Assert.Equal(new[] { "All", "Bags & Inventory", "Combat", "Unit Frames", "Libraries" }, CCategoryDatabase.Instance.GetAllByGameID(2).Select(p => p.Name));
		}
	}
}
