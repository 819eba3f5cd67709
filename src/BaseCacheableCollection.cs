using System;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.GZip;

namespace Dratavo.FenlaLia.Common
{
	/// <summary>
	/// Binary serialization copies every field, so T and whatever PresentationPreferences holds
	/// must be serializable too.
	/// </summary>
	[Serializable]
	public class BaseCacheableCollection<T> where T : System.Collections.ICollection, new()
	{
		public BaseCacheableCollection()
		{
			// The new() constraint lets Data start as an empty collection rather than null, though
			// its setter can still store null.
			mData = new T();
			mCacheVersion = 0;
			mCacheDate = DateTime.MinValue;
		}

		#region Members
		private int mCacheVersion;
		private DateTime mCacheDate;
		private object mPresentationPreferences;
		private T mData;
		#endregion

		#region Properties
		/// <summary>
		/// Version of the cache.
		/// </summary>
		public int CacheVersion
		{
			get { return mCacheVersion; }
			set { mCacheVersion = value; }
		}

		/// <summary>
		/// Date the cache was execute.
		/// </summary>
		public DateTime CacheDate
		{
			get { return mCacheDate; }
			set { mCacheDate = value; }
		}

		/// <summary>
		/// Any presentation logic preferences that are necessary.
		/// </summary>
		public object PresentationPreferences
		{
			get { return mPresentationPreferences; }
			set { mPresentationPreferences = value; }
		}

		/// <summary>
		/// The given data.
		/// </summary>
		public T Data
		{
			get { return mData; }
			set { mData = value; }
		}
		#endregion
	}
}
