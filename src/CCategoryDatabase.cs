/*
 * Loads categories as a remote database with a local cache file, then builds an ordered category
 * list for each game in the game database. Initialize runs the base load first and then the list
 * building, and reports success only if both succeed. The per-game lists live in a dictionary
 * guarded by a lock and are read through GetAllByGameID.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using Dratavo.AddOns;
using Dratavo.ClientService.Models;

#endregion


namespace Dratavo.FenlaLia.Common
{
	public class CCategoryDatabase : BaseRemoteDatabase<CCategoryDatabase, List<CCategory>>
	{
		#region Private Members

		/// <summary>
		/// Keyed by game ID; GetAllByGameID hands out the stored list itself, or null for an
		/// unknown ID.
		/// </summary>
		private Dictionary<Int32, List<CCategory>> _categoryList;
		private Object _categoryListLock;

		#endregion


		#region Public Properties

		public List<CCategory> Categories { get { return _collection.Data; } }

		#endregion


		#region Constructors

		public CCategoryDatabase()
		{
			_remoteDatabaseUrl = CClientServiceConstants.GetStaticUrl("feed/Categories.zip");
			_cacheFileType = ECacheFileType.Category;
			_currentFileVersion = 2;
			_databaseFilename = CUtility.DataPath + "\\CategoryDatabase.dat";
			_categoryList = new Dictionary<int, List<CCategory>>();
			_categoryListLock = new object();
		}

		#endregion


		#region Public Methods

		public override bool Initialize()
		{
			// IsInitialized becomes true only after both steps succeed, so a failed attempt runs
			// again on the next call.
			if (IsInitialized) return true;
			if (!base.Initialize()) return false;
			IsInitialized = CreateOrderedCategoryList();
			return IsInitialized;
		}

		public CCategory GetById(Int32 id)
		{ return Categories.FirstOrDefault(p => p.Id == id); }

		public List<CCategory> GetAllByGameID(Int32 gameID)
		{
			lock (_categoryListLock)
			{
				if (_categoryList.ContainsKey(gameID)) return _categoryList[gameID];
				return null;
			}
		}

		#endregion


		#region Private Methods

		/// <summary>
		/// Throws when the data is unusable. Order: "All" (Id 0) first, then each top-level
		/// category by name, each followed by its direct children by name. Example: All, Audio,
		/// Audio/Music, Bags. Deeper levels are not added. First() also throws when the game's own
		/// list lacks Id 0.
		/// </summary>
		private List<CCategory> GetCategoryList(Int32 gameID)
		{
			if (Categories == null)
			{ throw new Exception("Category database is null."); }
			else if (Categories.Count == 0)
			{ throw new Exception("Category database has no elements."); }
			else if (Categories.Exists(p => p == null))
			{ throw new Exception("Category database has null element."); }
			else if (Categories.Exists(p => p.GameIDs == null))
			{ throw new Exception("Category database has element with null game IDs."); }
			else if (!Categories.Exists(p => p.Id == 0))
			{ throw new Exception("Category database is missing 'All' element."); }

			List<CCategory> gameCategories = Categories.Where(p => p.GameIDs != null && p.GameIDs.Contains(gameID)).ToList();
			List<CCategory> sortedCategories = new List<CCategory>();
			// Always add the All category first.
			sortedCategories.Add(gameCategories.Where(p => p.Id == 0).First());

			foreach (CCategory cat in gameCategories.Where(p => p.Id > 0 && p.ParentId == null).ToList().OrderBy(p => p.Name))
			{
				sortedCategories.Add(cat);
				foreach (CCategory subCategory in gameCategories.Where(p => p.ParentId == cat.Id).OrderBy(p => p.Name))
				{ sortedCategories.Add(subCategory); }
			}
			return sortedCategories;
		}

		public bool CreateOrderedCategoryList()
		{
			try
			{
				lock (_categoryListLock)
				{
					// A null game list, any throw from GetCategoryList, or a duplicate game ID in
					// Add makes this return false, possibly with the dictionary only partly
					// filled.
					_categoryList.Clear();
					foreach (CGame game in CGameDatabase.Instance.Games)
					{
						_categoryList.Add(game.ID, GetCategoryList(game.ID));
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				Logger.Log("CCategoryDatabase - CreateOrderedCategoryList failure. Details: {0}", ELogLevel.Error, ex.CompleteDetails());
				return false;
			}
		}

		#endregion
	}
}
