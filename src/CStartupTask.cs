using System;
using System.Threading;
using System.ComponentModel;
using Dratavo.Extensions;
using Dratavo.FenlaLia.Enumerations;

namespace Dratavo.FenlaLia.Common
{
	/// <summary>
	/// Runs a bool-returning delegate under a timeout and reports progress through Status and
	/// StatusText change notifications.
	/// </summary>
	public class CStartupTask : INotifyPropertyChanged
	{
		#region Properties

		public event PropertyChangedEventHandler PropertyChanged;
        
		protected void OnPropertyChanged(string name)
		{
			// Copied to a local so an unsubscribe between the null check and the call cannot leave
			// a null handler.
			PropertyChangedEventHandler handler = PropertyChanged;

			if (handler != null)
				handler(this, new PropertyChangedEventArgs(name));
		}	//OnPropertyChanged()
        
		public EStartupTaskStatus Status
		{
			get { return mStatus; }
			set
			{
				// Raises a notification on every set, even when the value is unchanged. StatusText
				// only notifies on change.
				mStatus = value;
				OnPropertyChanged("Status");
			}
		}	//Status
        
		public string StatusText
		{
			get { return _statusText; }
			set
			{
				if (_statusText != value)
				{
					_statusText = value;
					OnPropertyChanged("StatusText");
				}
			}
		}	//StatusText

		public TimeSpan Timeout
		{
			get;
			set;
		}	//Timeout

		public int TimeoutMilliseconds
		{
			// Truncates fractions of a millisecond. Thread.Join treats -1 as an infinite wait and
			// throws on other negative values.
			get { return (int)Timeout.TotalMilliseconds; }
		}	//TimeoutMilliseconds

		public EStartupTask Task
		{
			get;
			set;
		}	//Task

		#endregion
        
        #region Delegates
        
		private StartupTaskProcessDelegate _startupTaskProcess;
        
		#endregion

        #region Class Data

		private EStartupTaskStatus mStatus;
		private string _statusText;

		#endregion

        #region Class Constructor
        
		public CStartupTask(EStartupTask task, StartupTaskProcessDelegate startupTaskProcess, TimeSpan timeout)
		{
			Task = task;
			_startupTaskProcess = startupTaskProcess;
			Timeout = timeout;
		}	//CStartupTask()
        
		#endregion

		#region Class Functions
        
		/// <summary>
		/// This function executes the task on the background thread, updates the UI, etc.
		/// </summary>
		public void Execute()
		{
			// Execute blocks the caller until the task finishes or the timeout elapses.
			Status = EStartupTaskStatus.Processing;
			StatusText = "Processing...";
        
			//Don't hog the thread.  This allows the UI to render stuff properly
			Thread.Sleep(50);

			//Run the task on a separate thread so it doesn't lock us up.
			Thread t = new Thread(new ThreadStart(RunTask));
			t.Name = "RunStartupTaskThread";
			// RunTask sets Status and StatusText on this worker thread, so PropertyChanged fires
			// off the caller's thread.
			t.Start();

			//Wait for the task until the timeout elapses.
			if (!t.Join(TimeoutMilliseconds))
			{
				Status = EStartupTaskStatus.Failed;
				// For example, a 30-second timeout gives "Task timed out after 30 seconds."
				StatusText = "Task timed out after {0} seconds.".FormatWith(Timeout.TotalSeconds.ToString());
				Logger.Log("CStartupTask - Task timed out: " + Task, ELogLevel.Debug);

				//Abort stuff so it stops running
				t.Abort();
			}
		}	//Execute()

		public void RunTask()
		{
			try
			{
				// UtcNow keeps the measured duration unaffected by local clock changes such as
				// daylight saving.
				DateTime start = DateTime.UtcNow;

				if (_startupTaskProcess())
				{
					Status = EStartupTaskStatus.Successful;
					StatusText = "Successful";
					DateTime end = DateTime.UtcNow;
					double seconds = end.Subtract(start).TotalSeconds;
					Logger.Log("Task '{0}' completed in {1} seconds", ELogLevel.Debug, Task.ToString(), seconds.ToString());
				}
				else
				{
					//Mark as failed.
					Status = EStartupTaskStatus.Failed;
					StatusText = "Failed to complete successfully.";
					Logger.Log("Task '{0}' failed", ELogLevel.Debug, Task.ToString());
				}
			}
			catch (ThreadAbortException)
			{
				/* Do nothing.  We actually expect an abort if we fail to complete in time. */
			}
			catch (Exception ex)
			{
				//Mark as failed.
				Status = EStartupTaskStatus.Failed;
				StatusText = "Exception occurred while processing";
				Logger.Log("Task '{0}' failed with exception: {1}", ELogLevel.Debug, Task.ToString(), ex.CompleteDetails());
			}
		}	//RunTask()

		#endregion
	}
}
