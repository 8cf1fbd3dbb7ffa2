/*
 * Groups timed effect actions by their time value, with one SlotTimer per distinct time. Each
 * SlotTimer's SimpleTimer calls TimerCallback. That callback runs the slot's active actions in
 * ascending Priority order against the controller, calls the first action's
 * StaticPostAllTimerExecutions once, then drops actions that are no longer active. A slot found
 * empty when its timer fires stops its timer and removes itself. Clear stops every timer and
 * empties the table.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Effects;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen {
	public class FormationTimedActionHandler {
		private CrusadersGameController controller;

		public FormationTimedActionHandler(CrusadersGameController controller) {
			this.controller = controller;
		}

		/// <summary>
		/// Keyed by exact float equality, so 1.0f and 0.999f get separate timers.
		/// </summary>
		private Dictionary<float, SlotTimer> timers = new Dictionary<float, SlotTimer>();

		public void AddAction(float time, EffectKeyTimedAction action) {
			if (timers.ContainsKey(time) == false) {
				timers.Add(time, new SlotTimer(time, this));
			}

			timers[time].Actions.Add(action);

			// Sort by priority.
			timers[time].Actions.Sort((EffectKeyTimedAction a, EffectKeyTimedAction b) => a.Priority - b.Priority);
		}

		private class SlotTimer {
			public float Time;
			public SimpleTimer Timer;
			public List<EffectKeyTimedAction> Actions = new List<EffectKeyTimedAction>();

			public SlotTimer (float time, FormationTimedActionHandler owner) {
				Time = time;
				// The lambda captures this slot, so the callback knows which list to run and which
				// key to remove.
				Timer = new SimpleTimer(time, () => owner.TimerCallback(this), true);
			}
		}

		private void TimerCallback(SlotTimer timer) {
			if (timer.Actions.Count == 0) {
				// End the timer.
				timer.Timer.Stop();
				timers.Remove(timer.Time);
			} else {
				// Execute the actions given.
				for (int i = 0; i < timer.Actions.Count; i++) {
					if (timer.Actions[i].Active) {
						timer.Actions[i].Execute(controller);
					}
				}

				// Execute the post hook.
				if (timer.Actions.Count > 0) {
					// Runs once per tick regardless of how many actions ran, and even if the first
					// action is inactive.
					timer.Actions[0].StaticPostAllTimerExecutions(controller);
				}

				// Clean up inactive actions.
				for (int i = 0; i < timer.Actions.Count; i++) {
					if (timer.Actions[i].Active == false) {
						timer.Actions.RemoveAt(i);
						// Steps back so the element shifted into index i after RemoveAt is still
						// checked.
						i--;
					}
				}
			}
		}

		public void Clear() {
			foreach(SlotTimer timer in timers.Values) { 
				timer.Timer.Stop();
			}
			timers.Clear();
		}
	}
}
