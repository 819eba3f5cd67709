/*
 * Loads the game list as a remote database from a static feed into a local cache file, and offers
 * lookup by ID and a comma-separated list of names.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Dratavo.AddOns;
using Dratavo.ClientService.Models;
using System.Windows;

#endregion

namespace Dratavo.FenlaLia.Common
{
	public class CGameDatabase : BaseRemoteDatabase<CGameDatabase, List<CGame>>
	{
		public CGameDatabase()
		{
			_remoteDatabaseUrl = CClientServiceConstants.GetStaticUrl("feed/Games.zip");
			_cacheFileType = ECacheFileType.Game;
			_currentFileVersion = 0;
			_databaseFilename = CUtility.DataPath + "\\GameDatabase.dat";
		}

		#region Public Methods

		/// <summary>
		/// Returns null when no game has the ID; throws when the list itself is null.
		/// </summary>
		public CGame GetById(Int32 pGameId)
		{ return Games.FirstOrDefault(p => p.ID == pGameId); }

		#endregion


		#region Public Properties
		public List<CGame> Games { get { return _collection.Data; } }

		public String GameList { get {
			return String.Join(", ", Games.Select(p => p.Name).ToArray());
		} }

		#endregion
	}
}
