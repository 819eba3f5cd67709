using System;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Dratavo.FenlaLia.Common;

namespace Dratavo
{
	/// <summary>
	/// An observable collection whose Safely* methods change it on the main dispatcher's thread.
	/// </summary>
	[Serializable]
	public class BaseObservableCollection<T> : ObservableCollection<T>
	{
		public void AddSafely(T item)
		{
			CUtility.MainDispatcher.Invoke(DispatcherPriority.Normal, (Action)(() => Add(item)));
		}

		public bool RemoveSafely(T item)
		{
			return (bool)CUtility.MainDispatcher.Invoke(DispatcherPriority.Normal, (Func<bool>)(() => Remove(item)));
		}
	}
}
