/*
 * Counts a float number of seconds down each frame through EnterFrameManager, scaled by TimeScale,
 * and calls OnFinish when it reaches zero, either stopping or, with loop, starting the next cycle.
 * OnSecondsChanged fires whenever the rounded-up whole-second count changes. Pause and Resume are
 * counted: the first Pause unregisters the update and only the matching last Resume registers it
 * again. Resume does nothing before Start, and the first Update after Start is skipped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;

namespace UnityGameEngine.Utilities {
	public delegate void SimpleTimerTick();
	
	public class SimpleTimer {
		
		private bool hasTime;
		private float t;
		private int tSeconds;

		public float TimeLeft {
			get {
				return t;
			}
		}

		public bool Active = false;
		public SimpleTimerTick OnFinish;
		public Action<int> OnSecondsChanged;

		float duration;
		protected bool loop;

		public Action OnStop;

		private float timeScale = 1;

		public float TimeScale {
			get {
				return timeScale;
			}

			set {
				timeScale = value;
			}
		}

		public bool IgnoreFirstUpdate = true;

		public SimpleTimer() {

		}

		public SimpleTimer(float time, SimpleTimerTick callback = null, bool loop = false) {
			Start(time, callback, loop);
		}

		public void Start(float time, SimpleTimerTick callback = null, bool loop = false) {
			hasTime = true;
			pauseCount = 0;
			this.loop = loop;
			OnFinish = callback;
			duration = time;
			this.t = time;

			SetTSeconds();

			EnterFrameManager.Instance.Add(this, (t) => Update(t), false);
			Active = true;
			IgnoreFirstUpdate = true;
		}

		/// <summary>
		/// Rounds up and floors at zero, e.g. t 2.3 gives 3 and t -0.2 gives 0.
		/// </summary>
		void SetTSeconds() {
			var previousSeconds = tSeconds;

			tSeconds = Math.Max(0, (int) Math.Ceiling(t));

			if (previousSeconds != tSeconds && OnSecondsChanged != null) {
				OnSecondsChanged(tSeconds);
			}
		}

		/// <summary>
		/// Stopping discards OnFinish, so a timer stopped before it runs out never reports
		/// finishing.
		/// </summary>
		public void Stop() {
			if (!Active) return;

			if (OnStop != null) {
				OnStop();
			}

			EnterFrameManager.Instance.Remove(this);
			Active = false;
			//Throw away callback
			OnFinish = null;
		}

		int pauseCount;
		public bool Paused {
			get {
				return pauseCount > 0 ? true : false;
			}
		}

		public void Pause() {
			if (!Active) return;

			pauseCount = (pauseCount + 1);

			if (pauseCount == 1) {
				//Remove it if we have at least 1 pause count
				EnterFrameManager.Instance.Remove(this);
			}
		}

		public void Resume() {
			if (pauseCount == 0 || hasTime == false) return;

			pauseCount = (pauseCount - 1);

			if (pauseCount == 0) {
				//Add it back when we have 0 pause count
				EnterFrameManager.Instance.Add(this, (t) => Update(t), false);
			}
		}

		public void SetTime(float t) {
			this.t = t;

			SetTSeconds();
		}

		public void AddTime(float a) {
			t = Math.Max(0, t + a);

			SetTSeconds();
		}

		public Func<bool> PlayCondition;

		public void Update(float timeElapsed) {
			if (IgnoreFirstUpdate) {
				IgnoreFirstUpdate = false;
				return;
			}

			if (!Active) {
				return;
			}

			if (Paused) {
				return;
			}

			if (PlayCondition != null && !PlayCondition()) {
				return;
			}

			t -= timeElapsed * timeScale;

			SetTSeconds();

			if (t <= 0) {
				if (loop) {
					// Adding duration keeps the overshoot, e.g. duration 1 and t -0.1 give 0.9, so
					// looping cycles do not drift.
					t += duration;

					SetTSeconds();
				} else {
					t = 0;

					SetTSeconds();

					Active = false;
					EnterFrameManager.Instance.Remove(this);
				}

				if (OnFinish != null) {
					OnFinish();
				}

			}
		}
	}
}
