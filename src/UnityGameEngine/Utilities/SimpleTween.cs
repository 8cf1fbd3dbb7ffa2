/*
 * Animates a float from a start to an end value over a duration, calling OnUpdate each frame with
 * the eased value and OnFinish when the duration is reached. Init registers Update with
 * EnterFrameManager; Update advances elapsed time t by the scaled frame time, clamps it to the
 * duration d, and passes t, start b, change c and d to the selected easing function. The easing
 * functions return b at t 0 and b + c at t d, apart from SineWaveIn. Pause counts nest, and Stop
 * or finishing without Loop unregisters the update.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;

namespace UnityGameEngine.Utilities {
	
	public delegate void SimpleTweenUpdate(float t);
	public delegate void SimpleTweenFinish();
	
	public class SimpleTween {
		public enum TweenType {
			EaseLinear,
			QuadEaseIn,
			QuadEaseOut,
			QuadEaseInOut,
			StrongEaseIn,
			StrongEaseOut,
			StrongEaseInOut,
			SineWaveIn
		}


		private static Dictionary<TweenType, TweenFunction> typesToFunctions = new Dictionary<TweenType, TweenFunction>() {
			{
				TweenType.EaseLinear, EaseLinear
			},
			{
				TweenType.QuadEaseIn, QuadEaseIn
			},
			{
				TweenType.QuadEaseInOut, QuadEaseInOut
			},
			{
				TweenType.QuadEaseOut, QuadEaseOut
			},
			{
				TweenType.StrongEaseIn, StrongEaseIn
			},
			{
				TweenType.StrongEaseInOut, StrongEaseInOut
			},
			{
				TweenType.StrongEaseOut, StrongEaseOut
			},
			{
				TweenType.SineWaveIn, SineWaveIn
			},
		};


		//We store the function used for tweening
		protected TweenFunction thisTween;
		
		/// <summary>
		/// Caps the frame time counted by one Update; -1 leaves it uncapped.
		/// </summary>
		public float MaxTime = -1;
		
		private float t, c, b, d;
		public float tweenValue;
		private bool toInt;
		/// <summary>
		/// Set only at construction and not reset by Init, so only the first Update over the
		/// object's lifetime is skipped.
		/// </summary>
		private bool ignoreFirstUpdate = true;
		private bool instant;
		private bool active;

		protected static int NextID = 0;
		
		
		protected int InstanceID;

		public SimpleTween() {
			InstanceID = NextID++;
			active = false;
		}

		public SimpleTween(SimpleTweenUpdate onUpdate, TweenType tType, float start, float end, float time,
							bool toInt = false) {
			InstanceID = NextID++;
			var tweenFunc = GetTweenFunction(tType);
			Init(onUpdate, tweenFunc, start, end, time, toInt);
		}

		public SimpleTween(SimpleTweenUpdate onUpdate, TweenFunction tweenFunc, float start, float end, float time,
							bool toInt = false) {
			InstanceID = NextID++;
			Init(onUpdate, tweenFunc, start, end, time, toInt);
		}

		public bool Active {
			get {
				return active;
			}
		}

		private float timeScale = 1;

		public float TimeScale {
			get {
				return timeScale;
			}

			set {
				timeScale = value;
			}
		}

		public SimpleTweenFinish OnFinish;
		public SimpleTweenUpdate OnUpdate;

		public bool Loop;

		protected int paused;

		public void Pause() {
			paused = (paused + 1);
		}

		public void Resume() {
			if (paused > 0) {
				paused = (paused - 1);
			}
		}

		public bool Paused {
			get {
				return paused > 0;
			}
		}

		public Action OnStop;

		public void Stop() {
			if (OnStop != null) {
				OnStop();
			}

			active = false;
			OnFinish = null;
			OnUpdate = null;
			EnterFrameManager.Instance.Remove(this);
		}

		public void Init(SimpleTweenUpdate onUpdate, TweenFunction tweenFunc, float start, float end, float time,
							bool toInt = false) {
			if (Active) {
				Stop();
			}

			OnUpdate = onUpdate;
			this.toInt = toInt;
			tweenValue = start;
			thisTween = tweenFunc;
			t = 0;
			c = end - start;
			b = start;
			d = time;
			// A zero duration is evaluated as t = d = 1 instead of dividing by zero, returning the
			// end value on the first counted Update and finishing at once.
			instant = d == 0;
			EnterFrameManager.Instance.Add(this, (timeElapsed) => {
				Update(timeElapsed);
			}, false);
			active = true;
		}

		public void Update(float timeElapsed) {
			if (ignoreFirstUpdate) {
				ignoreFirstUpdate = false;
				return;
			}

			if (MaxTime != -1)
				timeElapsed = Math.Min(timeElapsed, MaxTime);

			if (paused > 0) return;

			if (!Active) {
				return;
			}

			t += timeElapsed * timeScale;
			if (t >= d) {
				t = d;
			}

			float updateVal = 0;

			updateVal = thisTween(instant ? 1 : t, b, c, instant ? 1 : d);
			int intVal = (int)updateVal;
			// Truncates toward zero, e.g. 2.7 becomes 2 and -2.7 becomes -2.
			if (toInt) {
				updateVal = (float) intVal;
			}
			

			tweenValue = updateVal;

			if (OnUpdate != null) {
				OnUpdate(tweenValue);
			}

			// With Loop, t restarts at 0 and OnFinish still fires every cycle.
			if (t == d) {
				if (Loop) {
					t = 0;
				} else {
					active = false;
					EnterFrameManager.Instance.Remove(this);
				}

				if (OnFinish != null) {
					OnFinish();
				}
			}
		}

		public void ForceUpdateCall() {
			if (active && OnUpdate != null)
				OnUpdate(tweenValue);
		}

		public delegate float TweenFunction(float t, float b, float c, float d);

		public static TweenFunction GetTweenFunction(TweenType tweenType) {
			// Every TweenType has an entry, so the EaseLinear fallback only matters for values
			// outside the enum.
			if (typesToFunctions.ContainsKey(tweenType)) {
				return typesToFunctions[tweenType];
			} else {
				return EaseLinear;
			}
		}

		/// <summary>
		/// A parabola in normalized time: about b - 0.074c at the start, peaking at b + 1.1c at
		/// 77.4% of the duration, and ending at about b + c.
		/// </summary>
		public static float SineWaveIn(float t, float b, float c, float d) {
			float tn = t / d;
			float scalar = (-(float) Math.Pow((tn - 0.774f) * 1.4f, 2) + 1.1f);
			return (c * scalar + b);
		}

		public static float EaseLinear(float t, float b, float c, float d) {
			return c * t / d + b;
		}

		/// <summary>
		/// Halfway through it has covered 0.25 of c.
		/// </summary>
		public static float QuadEaseIn(float t, float b, float c, float d) {
			return c * (t /= d) * t + b;
		}

		/// <summary>
		/// Halfway through it has covered 0.75 of c.
		/// </summary>
		public static float QuadEaseOut(float t, float b, float c, float d) {
			return -c * (t /= d) * (t - 2) + b;
		}

		/// <summary>
		/// The first half eases in and the second eases out, meeting at exactly half of c at the
		/// midpoint.
		/// </summary>
		public static float QuadEaseInOut(float t, float b, float c, float d) {
			if ((t /= d / 2) < 1)
				return c / 2 * t * t + b;
			return -c / 2 * ((--t) * (t - 2) - 1) + b;
		}

		/// <summary>
		/// A fifth-power curve: halfway through it has covered only 0.03125 of c.
		/// </summary>
		public static float StrongEaseIn(float t, float b, float c, float d) {
			return c * (t /= d) * t * t * t * t + b;
		}

		/// <summary>
		/// Mirror of StrongEaseIn: halfway through it has covered 0.96875 of c.
		/// </summary>
		public static float StrongEaseOut(float t, float b, float c, float d) {
			return c * ((t = t / d - 1) * t * t * t * t + 1) + b;
		}

		public static float StrongEaseInOut(float t, float b, float c, float d) {
			if ((t /= d / 2) < 1)
				return c / 2 * t * t * t * t * t + b;
			return c / 2 * ((t -= 2) * t * t * t * t + 2) + b;
		}

	}
}
