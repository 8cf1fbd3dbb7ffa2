using System;

namespace UnityGameEngine.Utilities
{
	/// <summary>
	/// Counts outstanding jobs (Wait / WaitMany) and calls the callback once when they are all done
	/// (WaitDone). In WaitForGo mode the callback also waits for Go, so jobs can be counted one by
	/// one without the count passing through zero early; Go with nothing pending fires at once.
	/// </summary>
	public class CountWaiter
	{
		public enum CountWaiterMode { Immediate, WaitForGo }

		private Action callback;
		private CountWaiterMode mode;
		private int count;
		private bool going;

		public CountWaiter(CountWaiterMode mode = CountWaiterMode.Immediate)
		{
			this.mode = mode;
		}

		public void Init(Action callback)
		{
			Init(callback, mode);
		}

		public void Init(Action callback, CountWaiterMode mode)
		{
			this.callback = callback;
			this.mode = mode;
			count = 0;
			going = mode == CountWaiterMode.Immediate;
		}

		public void Wait()
		{
			count++;
		}

		public void WaitMany(int jobs)
		{
			count += jobs;
		}

		public void WaitDone()
		{
			count--;
			Check();
		}

		public void Go()
		{
			going = true;
			Check();
		}

		/// <summary>
		/// Drops the callback and the count; later WaitDone calls do nothing.
		/// </summary>
		public void Clear()
		{
			callback = null;
			count = 0;
		}

		private void Check()
		{
			if (going && count <= 0 && callback != null)
			{
				Action done = callback;
				callback = null;
				done();
			}
		}
	}

	/// <summary>
	/// A CountWaiter whose callback takes the argument given to Init.
	/// </summary>
	public class CountWaiter<T> : CountWaiter
	{
		public CountWaiter(CountWaiterMode mode = CountWaiterMode.Immediate) : base(mode) { }

		public void Init(Action<T> callback, T argument)
		{
			Init(() => callback(argument));
		}
	}
}
