using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Threading;

namespace Dratavo.FenlaLia.Common
{
	/// <summary>
	/// Runs delegates on the main thread, the thread that pumps it with RunUntil (WPF's Dispatcher.Invoke
	/// does not work under Mono). Until a thread pumps it, every delegate runs on the caller's thread.
	/// </summary>
	public class CMainDispatcher
	{
		private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
		private Thread _thread;

		public bool CheckAccess()
		{
			Thread thread = _thread;
			return thread == null || thread == Thread.CurrentThread;
		}

		/// <summary>
		/// Runs the delegate on the main thread (inline when called there), returns its result and
		/// rethrows its exception. The priority is not used: work runs in the order it was queued.
		/// </summary>
		public object Invoke(DispatcherPriority priority, Delegate method)
		{
			if (CheckAccess()) return Execute(method);
			object result = null;
			ExceptionDispatchInfo error = null;
			using (ManualResetEventSlim done = new ManualResetEventSlim())
			{
				_queue.Add(() =>
				{
					try { result = Execute(method); }
					catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
					finally { done.Set(); }
				});
				done.Wait();
			}
			if (error != null) error.Throw();
			return result;
		}

		/// <summary>
		/// Makes the calling thread the main thread and runs queued work on it until done() returns true.
		/// </summary>
		public void RunUntil(Func<bool> done)
		{
			_thread = Thread.CurrentThread;
			Action work;
			while (!done())
			{
				if (_queue.TryTake(out work, 20)) work();
			}
		}

		private static object Execute(Delegate method)
		{
			try { return method.DynamicInvoke(); }
			catch (TargetInvocationException ex)
			{
				ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
				throw;
			}
		}
	}
}
