/*
 * Animates a double from a start value to an end value over a duration by registering a per-frame
 * callback with EnterFrameManager. Init stores the start as b, the change as c and the duration as
 * d. Each Update then advances the elapsed time t, evaluates the chosen easing function (one of
 * the static functions below or any TweenFunction) and passes the result to OnUpdate. When t
 * reaches d the tween either rewinds for Loop or deactivates and unregisters itself, then raises
 * OnFinish. Pause and Resume keep a nesting counter that Update checks before moving t.
 */
using System;
using UnityEngine;
using UnityGameEngine.Core;
namespace UnityGameEngine.Utilities
{
	public delegate void SimpleTweenDoubleUpdate(double value);

	public class SimpleTweenDouble
	{
		/// <summary>
		/// Shared by all instances; each constructor takes its value and increments it, so
		/// InstanceID differs for each constructed object.
		/// </summary>
		protected static int NextID = 0;
		protected SimpleTweenDouble.TweenFunction thisTween;
		private double t;
		private double c;
		private double b;
		private double d;
		public double tweenValue;
		private bool toInt;
		private bool instant;
		/// <summary>
		/// -1 turns the cap off; any other value limits how much of one frame's elapsed time is
		/// counted, before TimeScale is applied.
		/// </summary>
		public float MaxTime = -1;
		/// <summary>
		/// Consumed by the first Update call after construction; Init does not reset it, so a
		/// re-initialised instance does not skip another frame.
		/// </summary>
		public bool IgnoreFirstUpdate = true;
		protected int InstanceID;
		public bool Active;
		public SimpleTweenFinish OnFinish;
		public SimpleTweenDoubleUpdate OnUpdate;
		public bool Loop;
		private float timeScale = 1;
		/// <summary>
		/// Nesting count: two Pause calls need two Resume calls before Update moves t again, and
		/// Resume never takes it below zero.
		/// </summary>
		protected int paused;
		public enum TweenType
		{
			EaseLinear,
			QuadEaseIn,
			QuadEaseOut,
			QuadEaseInOut,
			StrongEaseIn,
			StrongEaseOut,
			StrongEaseInOut
		}

		/// <summary>
		/// Leaves the tween inactive and unregistered; Init must run before Update does anything.
		/// </summary>
		public SimpleTweenDouble()
		{
			this.InstanceID = NextID++;
			this.Active = false;
        }

		public SimpleTweenDouble(SimpleTweenDoubleUpdate onUpdate, SimpleTweenDouble.TweenType tType, double start, double end, float time, bool toInt = false)
		{
			this.InstanceID = NextID++;
			SimpleTweenDouble.TweenFunction tweenFunc = SimpleTweenDouble.EaseLinear;
			// Any value not matched below keeps this linear default.
			switch (tType)
			{
			case SimpleTweenDouble.TweenType.EaseLinear:
				tweenFunc = SimpleTweenDouble.EaseLinear;
				break;
			case SimpleTweenDouble.TweenType.QuadEaseIn:
				tweenFunc = SimpleTweenDouble.QuadEaseIn;
				break;
			case SimpleTweenDouble.TweenType.QuadEaseInOut:
				tweenFunc = SimpleTweenDouble.QuadEaseInOut;
				break;
			case SimpleTweenDouble.TweenType.QuadEaseOut:
				tweenFunc = SimpleTweenDouble.QuadEaseOut;
				break;
			case SimpleTweenDouble.TweenType.StrongEaseIn:
				tweenFunc = SimpleTweenDouble.StrongEaseIn;
				break;
			case SimpleTweenDouble.TweenType.StrongEaseInOut:
				tweenFunc = SimpleTweenDouble.StrongEaseInOut;
				break;
			case SimpleTweenDouble.TweenType.StrongEaseOut:
				tweenFunc = SimpleTweenDouble.StrongEaseOut;
				break;
			}
			this.Init(onUpdate, tweenFunc, start, end, time, toInt);
		}

		public SimpleTweenDouble(SimpleTweenDoubleUpdate onUpdate, SimpleTweenDouble.TweenFunction tweenFunc, double start, double end, float time, bool toInt = false)
		{
			this.InstanceID = NextID++;
			this.Init(onUpdate, tweenFunc, start, end, time, toInt);
		}

		/// <summary>
		/// Only sets tweenValue; t, Active and the callbacks are untouched, so a running tween
		/// overwrites the value on its next Update.
		/// </summary>
		public void SetToEnd()
		{
			this.tweenValue = this.endValue;
		}

		public double endValue
		{
			get
			{
				return this.b + this.c;
			}
		}

		public double finish
		{
			get
			{
				return this.b + this.c;
			}
		}

		public float TimeScale
		{
			get
			{
				return this.timeScale;
			}
			set
			{
				this.timeScale = value;
			}
		}

		public void Pause()
		{
			this.paused++;
		}

		public void Resume()
		{
			if (this.paused > 0)
			{
				this.paused--;
			}
		}

		public bool Paused
		{
			get
			{
				return this.paused > 0;
			}
		}

		public void Stop()
		{
			this.Active = false;
			this.OnFinish = null;
			this.OnUpdate = null;
			EnterFrameManager.Instance.Remove(this);
		}

		/// <summary>
		/// An active tween is stopped first, which also clears OnFinish, so callers set OnFinish
		/// after Init. A zero time marks the tween instant; it is registered like any other and
		/// completes at the first Update that counts.
		/// </summary>
		public void Init(SimpleTweenDoubleUpdate onUpdate, SimpleTweenDouble.TweenFunction tweenFunc, double start, double end, float time, bool toInt = false)
		{
			if (this.Active)
			{
				this.Stop();
			}
			this.OnUpdate = onUpdate;
			this.toInt = toInt;
			this.tweenValue = start;
			this.thisTween = tweenFunc;
			this.t = 0.0;
			this.c = end - start;
			this.b = start;
			this.d = time;
			this.instant = (this.d == 0.0);
			EnterFrameManager.Instance.Add(this, delegate(float timeElapsed)
			{
				this.Update(timeElapsed);
			}, false);
			this.Active = true;
		}

		public void Update(float timeElapsed)
		{
			if (this.IgnoreFirstUpdate)
			{
				this.IgnoreFirstUpdate = false;
				return;
			}
			if (MaxTime != -1)
			{
				timeElapsed = Math.Min(timeElapsed, MaxTime);
			}

			if (this.paused > 0)
			{
				return;
			}
			if (!this.Active)
			{
				return;
			}
			this.t += timeElapsed * this.timeScale;
			// Clamping t to d makes the last step land exactly on the end, which lets the equality
			// test below detect completion.
			if (this.t >= this.d)
			{
				this.t = this.d;
			}
			double easedValue = 0.0;
			// For an instant tween both t and d are passed as 1 to avoid dividing by zero, so each
			// built-in easing returns b + c. Example: start 0, end 10, time 2, QuadEaseIn, 1
			// second counted: 1 / 2 = 0.5, and 10 * 0.25 = 2.5.
			easedValue = this.thisTween(this.instant ? 1.0 : this.t, this.b, this.c, this.instant ? 1.0 : this.d);
			// The cast truncates toward zero, so with toInt 2.5 becomes 2 and -2.5 becomes -2.
			int truncatedValue = (int)easedValue;
			if (this.toInt)
			{
				easedValue = truncatedValue;
			}
			this.tweenValue = easedValue;
			if (this.OnUpdate != null)
			{
				this.OnUpdate(this.tweenValue);
			}
			// OnFinish runs after deactivation, and on a looping tween it runs at the end of every
			// cycle.
			if (this.t == this.d)
			{
				if (this.Loop)
				{
					this.t = 0.0;
				}
				else
				{
					this.Active = false;
					EnterFrameManager.Instance.Remove(this);
				}
				if (this.OnFinish != null)
				{
				    this.OnFinish();
				}
			}
		}

		/// <summary>
		/// Easing functions take elapsed time t, start b, change c and duration d, and return b at
		/// t = 0 and b + c at t = d.
		/// </summary>
		public static double EaseLinear(double t, double b, double c, double d)
		{
			return c * t / d + b;
		}

		public static double QuadEaseIn(double t, double b, double c, double d)
		{
			double newT = t / d;
			t = newT;
			return c * newT * t + b;
		}

		public static double QuadEaseOut(double t, double b, double c, double d)
		{
			double newT = t / d;
			t = newT;
			// At half time this gives -c * 0.5 * (0.5 - 2) = 0.75c, ahead of the linear 0.5c.
			return -c * newT * (t - 2.0) + b;
		}

		public static double QuadEaseInOut(double t, double b, double c, double d)
		{
			// t is rescaled so the first half runs from 0 to 1 with a quadratic rise; the second
			// half mirrors it and gives exactly b + c/2 at the midpoint.
			if ((t = t / (d * 0.5)) < 1.0)
			{
				return c * 0.5 * t * t + b;
			}
			double newT = t - 1.0;
			t = newT;
			return -c * 0.5 * (newT * (t - 2.0) - 1.0) + b;
		}

		public static double StrongEaseIn(double t, double b, double c, double d)
		{
			double newT = t / d;
			t = newT;
			// Fifth power of the normalised time, so at half time it gives c/32.
			return c * newT * t * t * t * t + b;
		}

		public static double StrongEaseOut(double t, double b, double c, double d)
		{
			// Shifting the normalised time by -1 makes (u - 1)^5 + 1 rise quickly at first and
			// flatten out at 1.
			double newT = t / d - 1.0;
			t = newT;
			return c * (newT * t * t * t * t + 1.0) + b;
		}

		public static double StrongEaseInOut(double t, double b, double c, double d)
		{
			if ((t = t / (d * 0.5)) < 1.0)
			{
				return c * 0.5 * t * t * t * t * t + b;
			}
			double newT = t - 2.0;
			t = newT;
			return c * 0.5 * (newT * t * t * t * t + 2.0) + b;
		}

		public delegate double TweenFunction(double t, double b, double c, double d);
	}
}
