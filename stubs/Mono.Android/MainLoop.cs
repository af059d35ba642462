// Stand-in for the Android host's main (UI) thread: one loop thread that runs, in order, what
// Activity.RunOnUiThread, Application.SynchronizationContext and Forms post to it.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Android.App
{
	public sealed class MainLoop : SynchronizationContext
	{
		public static readonly MainLoop Main = new MainLoop();

		readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
		Thread _thread;

		MainLoop()
		{
		}

		public bool IsMainThread => Thread.CurrentThread == _thread;

		/// <summary>
		/// The activity the user sees: the one started last.
		/// </summary>
		public Activity TopActivity { get; private set; }

		/// <summary>
		/// Starts the activity on the loop, as the system does: it becomes the top activity and
		/// gets OnCreate.
		/// </summary>
		public void Start(Activity activity) => Post(() =>
		{
			TopActivity = activity;
			activity.PerformCreate(null);
		});

		/// <summary>
		/// Starts the loop on a thread of its own, once.
		/// </summary>
		public void Start()
		{
			lock (_queue)
			{
				if (_thread != null)
					return;
				_thread = new Thread(Loop) { IsBackground = true, Name = "main" };
				_thread.Start();
			}
		}

		/// <summary>
		/// Runs the loop on the calling thread until the process ends.
		/// </summary>
		public void Run()
		{
			lock (_queue)
				_thread = Thread.CurrentThread;
			Loop();
		}

		void Loop()
		{
			SetSynchronizationContext(this);
			foreach (var action in _queue.GetConsumingEnumerable())
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
					Console.WriteLine("Unhandled exception on the main thread: " + e);
				}
			}
		}

		public void Post(Action action) => _queue.Add(action);

		public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

		/// <summary>
		/// Runs the function on the loop and waits for its result, at most the timeout.
		/// </summary>
		public T Invoke<T>(Func<T> function, int timeoutMs = 10000)
		{
			if (IsMainThread)
				return function();

			T result = default;
			Exception error = null;
			using (var done = new ManualResetEventSlim())
			{
				Post(() =>
				{
					try
					{
						result = function();
					}
					catch (Exception e)
					{
						error = e;
					}
					done.Set();
				});
				if (!done.Wait(timeoutMs))
					throw new TimeoutException("The main thread did not run the call in time");
			}
			if (error != null)
				throw error;
			return result;
		}

		public void Invoke(Action action, int timeoutMs = 10000) => Invoke(() => { action(); return true; }, timeoutMs);
	}
}
