using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using Dratavo.ClientService.Models;

namespace Dratavo.FenlaLia.Common
{
	/// <summary>
	/// A local database refreshed from a feed (a GZip of the BinaryFormatter data) when the service
	/// reports a newer file, when the cache version is older or when there is no data.
	/// </summary>
	public abstract class BaseRemoteDatabase<TSelf, TData> : BaseLocalDatabase<TSelf, TData>
		where TSelf : class, new()
		where TData : ICollection, new()
	{
		protected string _remoteDatabaseUrl;
		protected ECacheFileType _cacheFileType;

		/// <summary>
		/// True when there is data. Without the service the local data is kept.
		/// </summary>
		public override bool Initialize()
		{
			if (IsInitialized) return true;
			base.Initialize();
			try
			{
				DateTime remoteDate;
				using (var client = CServiceProxy.GetRegistrationServiceClient())
				{
					remoteDate = client.GetCacheFileDate(_cacheFileType);
				}
				if (remoteDate > _collection.CacheDate || _collection.CacheVersion < _currentFileVersion || _collection.Data.Count == 0)
					Download(remoteDate);
			}
			catch (Exception ex)
			{
				Logger.Log("{0} - Unable to update from {1}: {2}", ELogLevel.Error, GetType().Name, _remoteDatabaseUrl, ex.CompleteDetails());
			}
			IsInitialized = _collection.Data.Count > 0;
			return IsInitialized;
		}

		private void Download(DateTime remoteDate)
		{
			string zippedFilename = CUtility.GetNextTempfile(".zip");
			string unzippedFilename = CUtility.GetNextTempfile(".dat");
			try
			{
				using (WebClient webClient = CHttpUtility.GetWebClient())
				{
					webClient.DownloadFile(_remoteDatabaseUrl, zippedFilename);
				}
				Utility.UncompressFile(zippedFilename, unzippedFilename);
				TData data;
				using (FileStream input = File.OpenRead(unzippedFilename))
				{
					data = (TData)new BinaryFormatter { Binder = new CFeedSerializationBinder() }.Deserialize(input);
				}
				lock (_collectionLock)
				{
					_collection.Data = data;
					_collection.CacheDate = remoteDate;
					_collection.CacheVersion = _currentFileVersion;
				}
				SaveToDisk();
			}
			finally
			{
				File.Delete(zippedFilename);
				File.Delete(unzippedFilename);
			}
		}
	}
}
