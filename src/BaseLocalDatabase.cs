using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Dratavo.FenlaLia.Common
{
	/// <summary>
	/// A singleton whose data is kept in a local file, a BinaryFormatter of BaseCacheableCollection.
	/// </summary>
	public abstract class BaseLocalDatabase<TSelf, TData> : BaseSingleton<TSelf>
		where TSelf : class, new()
		where TData : ICollection, new()
	{
		protected string _databaseFilename;
		protected int _currentFileVersion;
		protected BaseCacheableCollection<TData> _collection = new BaseCacheableCollection<TData>();
		protected object _collectionLock = new object();

		public bool IsInitialized { get; protected set; }

		/// <summary>
		/// Loads the local file; a missing or unreadable file gives an empty collection.
		/// </summary>
		public virtual bool Initialize()
		{
			if (IsInitialized) return true;
			lock (_collectionLock)
			{
				try
				{
					if (File.Exists(_databaseFilename))
					{
						using (FileStream input = File.OpenRead(_databaseFilename))
						{
							_collection = (BaseCacheableCollection<TData>)new BinaryFormatter().Deserialize(input);
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Log("{0} - Unable to load {1}: {2}", ELogLevel.Error, GetType().Name, _databaseFilename, ex.CompleteDetails());
					_collection = null;
				}
				if (_collection == null || _collection.Data == null) _collection = new BaseCacheableCollection<TData>();
			}
			IsInitialized = true;
			return true;
		}

		/// <summary>
		/// Writes the collection to a temporary file that then replaces the database file.
		/// </summary>
		public virtual bool SaveToDisk()
		{
			try
			{
				lock (_collectionLock)
				{
					string tempFilename = _databaseFilename + ".tmp";
					using (FileStream output = File.Create(tempFilename))
					{
						new BinaryFormatter().Serialize(output, _collection);
					}
					if (File.Exists(_databaseFilename)) File.Replace(tempFilename, _databaseFilename, null);
					else File.Move(tempFilename, _databaseFilename);
				}
				return true;
			}
			catch (Exception ex)
			{
				Logger.Log("{0} - Unable to save {1}: {2}", ELogLevel.Error, GetType().Name, _databaseFilename, ex.CompleteDetails());
				return false;
			}
		}
	}
}
