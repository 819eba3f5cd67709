using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Dratavo.AddOns;
using Dratavo.FenlaLia.Common;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class AddOnDatabaseTests
	{
		/// <summary>
		/// UpdateCache downloads the whole feed first and then the feed of the last hour, reports its progress up to
		/// "Addon Database Updated" and CacheUpdated(true), and upserts the feed's add-ons.
		/// </summary>
		[Fact]
		public void UpdateCacheDownloadsTheFeedSinceTheLastCheckAndUpsertsItsAddOns()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			CAddOnDatabase database = CAddOnDatabase.Instance;
			List<string> statuses = new List<string>();
			List<bool> updates = new List<bool>();
			EventHandler<CEventArgs<double, string>> progress = (s, e) => { lock (statuses) if (e.Value2 != null) statuses.Add(e.Value + " " + e.Value2); };
			EventHandler<CEventArgs<bool>> updated = (s, e) => { lock (updates) updates.Add(e.Value); };
			database.ProgressChanged += progress;
			database.CacheUpdated += updated;
			try
			{
				Client.OnMain(() => database.AddOns.RemoveAll(p => p.Id == 201));
				int feeds = FeedRequests().Count;
				Client.OnMain(() => database.UpdateCache());
				Assert.True(Client.WaitFor(() => { lock (updates) return updates.Count == 1; }));
				Client.OnMain(() => database.UpdateCache());
				Assert.True(Client.WaitFor(() => { lock (updates) return updates.Count == 2; }));

				Assert.Equal(new[] { true, true }, updates);
				Assert.Equal(new[] { "AllTime", "Hour" }, FeedRequests().Skip(feeds));
				string[] run = { "0 Downloading Addon Database...", "50 Unzipping Addon Database...", "90 Updating Addon Database...", "100 Addon Database Updated" };
				Assert.Equal(run.Concat(run), statuses);
				Assert.All(new[] { 101, 102, 103, 104, 105, 201 }, id => Assert.False(database.GetAddOnById(id).IsCacheExpired));
			}
			finally
			{
				database.ProgressChanged -= progress;
				database.CacheUpdated -= updated;
			}
		}

		/// <summary>
		/// UpdateCache(ids) asks the service for the unknown and expired add-ons only, or for all of them when forced;
		/// GetAddOnFileById asks the service for a file the cached add-on lacks.
		/// </summary>
		[Fact]
		public void UpdateCacheByIdRefreshesUnknownAndExpiredAddOnsAndFilesComeFromTheService()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			CAddOnDatabase database = CAddOnDatabase.Instance;
			try
			{
				Client.OnMain(() => database.UpdateCache(new List<int> { 101, 102, 103 }, true));
				CAddOn fresh = database.GetAddOnById(101), expired = database.GetAddOnById(103);
				expired.CacheDate = DateTime.UtcNow.AddHours(-3);
				Client.OnMain(() => database.AddOns.RemoveAll(p => p.Id == 104));

				Client.OnMain(() => database.UpdateCache(new List<int> { 101, 103, 104 }, false));
				Assert.Same(fresh, database.GetAddOnById(101));
				Assert.NotSame(expired, database.GetAddOnById(103));
				Assert.False(database.GetAddOnById(103).IsCacheExpired);
				Assert.NotNull(database.GetAddOnById(104));
				Client.OnMain(() => database.UpdateCache(101, true));
				Assert.NotSame(fresh, database.GetAddOnById(101));

				database.GetAddOnById(102).LatestFiles.RemoveAll(p => p.Id == 1020);
				Assert.Equal("DamageTally-1.9.zip", Client.OnMain(() => database.GetAddOnFileById(102, 1020)).FileName);
				Assert.Null(Client.OnMain(() => database.GetAddOnFileById(102, 1099)));
			}
			finally
			{
				Client.OnMain(() => database.UpdateCache(102, true));
			}
		}

		/// <summary>
		/// The add-on feeds the stand-in has served, oldest first (it logs each request).
		/// </summary>
		private static List<string> FeedRequests()
		{
			string log = Path.Combine(Environment.GetEnvironmentVariable("FENLALIA_RUN"), "stubs.log");
			using (FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				return new StreamReader(stream).ReadToEnd().Split('\n').Select(p => Regex.Match(p, @"GET http://clientupdate\.example/feed/(\w+)\.zip -> 200"))
					.Where(p => p.Success && p.Groups[1].Value != "Games" && p.Groups[1].Value != "Categories" && p.Groups[1].Value != "ThemePack").Select(p => p.Groups[1].Value).ToList();
		}
	}
}
