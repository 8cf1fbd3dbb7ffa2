/*
 * Hands out tweens from one pool shared by every group and tracks them, so Clear can stop and
 * release them together. AddNew wraps the finish and stop hooks so that a tween leaves the group
 * and returns to the pool when it completes or is stopped.
 */
using System.Collections.Generic;
namespace UnityGameEngine.Utilities
{
	public class TweenGroup
	{
		private static ObjectPool<SimpleTween> tweenPool = new ObjectPool<SimpleTween>();

		private List<SimpleTween> activeTweens = new List<SimpleTween>();

		public void Clear()
		{
			foreach (SimpleTween current in this.activeTweens)
			{
				current.OnStop = null;
				current.Stop();
				current.OnFinish = null;
				current.OnUpdate = null;
				TweenGroup.tweenPool.ReturnObject(current);
			}
			this.activeTweens.Clear();
		}

		public SimpleTween AddNew(SimpleTweenUpdate onUpdate, SimpleTweenFinish onFinish, SimpleTween.TweenFunction tweenFunc, float start, float end, float time, bool toInt = false)
		{
			SimpleTween tween = TweenGroup.tweenPool.GetNextObject();
			this.activeTweens.Add(tween);
			tween.Init(onUpdate, tweenFunc, start, end, time, toInt);
			// Set after Init, this wrapper releases the tween before the caller's onFinish runs,
			// so that callback should not keep using the tween.
			tween.OnFinish = delegate()
			{
				tween.OnFinish = null;
				tween.OnUpdate = null;
				this.activeTweens.Remove(tween);
				TweenGroup.tweenPool.ReturnObject(tween);
				if (onFinish != null)
				{
					onFinish();
				}
			};
			tween.OnStop = delegate()
			{
				this.activeTweens.Remove(tween);
				TweenGroup.tweenPool.ReturnObject(tween);
			};
			return tween;
		}
	}
}
