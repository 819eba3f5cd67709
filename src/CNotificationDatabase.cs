/*
 * Keeps notifications as a list in NotificationDatabase.dat in the data folder, loaded and saved
 * by BaseLocalDatabase.
 */
using System.Collections.Generic;
using Dratavo.ClientService.Models;

namespace Dratavo.FenlaLia.Common
{
	public class CNotificationDatabase : BaseLocalDatabase<CNotificationDatabase, List<CNotification>>
	{
		public CNotificationDatabase()
		{
			_databaseFilename = CUtility.DataPath + "\\NotificationDatabase.dat";
		}
	}
}
