/*
 * Tracks timers taken from one pool shared by every group, so Clear can stop them all together. A
 * timer returns to the pool when it is stopped or, unless it loops, when it fires, and in that
 * case before the callback runs.
 */
using System.Collections.Generic;
namespace UnityGameEngine.Utilities
{
	public class TimerGroup
	{
		private static ObjectPool<SimpleTimer> timerPool = new ObjectPool<SimpleTimer>();

		private List<SimpleTimer> activeTimers = new List<SimpleTimer>();

		public void Clear()
		{
			foreach (SimpleTimer current in this.activeTimers)
			{
				current.OnStop = null;
				current.Stop();
				current.OnFinish = null;
				TimerGroup.timerPool.ReturnObject(current);
			}
			this.activeTimers.Clear();
		}

		public SimpleTimer AddNew(float time, SimpleTimerTick callback, bool loop = false)
		{
			SimpleTimer timer = TimerGroup.timerPool.GetNextObject();
			this.activeTimers.Add(timer);
			timer.OnStop = delegate()
			{
				timer.OnFinish = null;
				this.activeTimers.Remove(timer);
				TimerGroup.timerPool.ReturnObject(timer);
			};
			timer.Start(time, delegate()
			{
				// Looping timers stay tracked after each firing; only Stop or Clear releases them.
				if (!loop)
				{
					timer.OnFinish = null;
					this.activeTimers.Remove(timer);
					TimerGroup.timerPool.ReturnObject(timer);
				}
				if (callback != null)
				{
					callback();
				}
			}, loop);
			return timer;
		}
	}
}
