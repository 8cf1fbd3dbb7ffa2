using System;
using System.Collections.Generic;

namespace CrusadersGame.Tutorial {
	// The TutorialConditionHandler is the interface for exposing conditions
	// with the tutorial system.
	// Implement this to provide your conditions.
	//
	// Initialize will be called when the tutorial cotnroller is ready to talk to you.
	//
	// CheckCondition will be asked to evaluate if the condition is true at that instant.
	// If you return true, it causes a tutorial state change.
	//
	// When a state has conditions, we call StartWaiting() to say you should start listening
	// and call ConditionUpdated() when the condition is true (when CheckCondition is going to return true)
	//
	// If you need to check when the tutorial has finished checking all conditions (usually
	// you'll just clear it again) you can implement AllConditionsChecked().
	//
	// StopWaiting() is called after all funcions because the state has been exited
	// even though OnConditionUpdate was called.
	//
	// You should stop waiting when all conditions have been cleared (normally you would just call ClearWaiting)
	public abstract class TutorialConditionHandler
		// Conditions themselves are a pair of name and string parameters
	{
		// Name can be set by the main program
		public string Name { get; private set; }

		// Init the handler. This will obviously be called once at the beginning for
		// normal handlers, but also called after they are constructed for conditions
		// that are waiting on an object to exist.
		public void Init(string name, TutorialController tutorialController, CrusadersGame.GameScreen.CrusadersGameController controller) {
			Name = name;
			this.controller = controller;
			this.tutorialController = tutorialController;
		}

		// Checks if the condition is true.
		// The current state will change if this returns true.
		public abstract bool CheckCondition(TutorialStateDef.NameAndParams condition);

		// Gets the conditions the state is waiting on
		public IEnumerable<TutorialStateDef.NameAndParams> WaitingConditions => waitingConditions;

		// True if there's a condition being waited on.
		public bool IsWaiting { get; private set; }

		// Set to tell anyone waiting for conditions to cause this check CheckCondition()
		public Action OnConditionUpdate;

		// Add a condition to check. on change, OnConditionUpdate() will be called.
		// Using StopWaitOnCondition() you can clear the wait condition.
		public void WaitOnCondition(TutorialStateDef.NameAndParams condition) {
			// The HashSet ignores duplicate waits, so AddCondition runs once for each distinct
			// condition.
			if (this.waitingConditions.Contains(condition)) { 		// Already waiting on that condition
				return;
			}
			// StartWaiting runs only for the first condition, before AddCondition is called for
			// it.
			if (!this.IsWaiting) { 		// Needs starting.
				StartWaiting();
				this.IsWaiting = true;	// Needs starting
			}

			this.waitingConditions.Add(condition);
			AddCondition(condition);
		}

		// Call this when the condition becomes true. Then do stuff to get CheckCondition() to
		// return true.
		protected void ConditionUpdated() {
			// Updates that arrive while nothing is being waited on are dropped.
			if (this.IsWaiting && OnConditionUpdate != null) {
				OnConditionUpdate();
			}
		}

		// Turn off the waiting (when a state is finished since the condition is fullfilled)
		public void ClearWaiting() {
			// RemoveCondition is called for each condition before the set is cleared. StopWaiting
			// is called only if waiting was on.
			foreach (var state in this.waitingConditions) {
				RemoveCondition(state);
			}
			this.waitingConditions.Clear();
			if (this.IsWaiting) {
				this.IsWaiting = false;
				StopWaiting();
			}
		}

		public void StopWaitOnCondition(TutorialStateDef.NameAndParams condition) {
			if (this.waitingConditions.Contains(condition)) {
				RemoveCondition(condition);
				this.waitingConditions.Remove(condition);
				// Removing the last condition ends waiting, just as ClearWaiting does.
				if (this.waitingConditions.Count == 0 && this.IsWaiting) {
					this.IsWaiting = false;
					StopWaiting();
				}
			}
		}

		// Custom methods called when the waiting status changes.
		// Don't worry about calling the base since they do nothing
		protected virtual void StartWaiting() { }
		protected virtual void StopWaiting() { }
		protected virtual void AddCondition(TutorialStateDef.NameAndParams condition) { }
		protected virtual void RemoveCondition(TutorialStateDef.NameAndParams condition) { }

		// If you need to do something after all the conditions are checked, you can implement this...
		public virtual void AllConditionsChecked() { }

		protected TutorialConditionHandler() {
		}

		// Conditions the state is waiting on
		HashSet<TutorialStateDef.NameAndParams> waitingConditions = new HashSet<TutorialStateDef.NameAndParams>();

		// For derived classes to use
		protected TutorialController tutorialController;
		protected CrusadersGame.GameScreen.CrusadersGameController controller;
	}

	// One-shot conditions - these fire once (rising edge: from false to true)
	// and lasts until you call AllConditionsChecked
	public class OneShotConditionHandler : TutorialConditionHandler {
		/// <summary>
		/// CheckCondition returns the same flag for every condition, so one Fire satisfies them all
		/// until AllConditionsChecked resets it.
		/// </summary>
		public OneShotConditionHandler() {
		}
		public override void AllConditionsChecked() {
			active = false;
		}
		public override bool CheckCondition(TutorialStateDef.NameAndParams condition) {
			return active;
		}
		protected void Fire() { // Call this
			// A Fire while not waiting does nothing, so an event before the state starts waiting
			// is not remembered.
			if (IsWaiting) {
				active = true;
				ConditionUpdated();
			}
		}

		bool active;
	}

	// One-shot condition that handles one value of an arbitrary type T
	public abstract class OneShotConditionHandler<T> : TutorialConditionHandler {
		public override void AllConditionsChecked() {
			active = false;
		}
		public override bool CheckCondition(TutorialStateDef.NameAndParams condition) {
			// Only the value from the latest Fire counts. For example, after Fire(3) then Fire(5),
			// a condition for 3 is false. Before any Fire, active is false, so default(T) never
			// matches.
			return ConditionValue(condition).Equals(lastValue) && active;
		}
		protected void Fire(T value) { // Call this
			if (IsWaiting) {
				lastValue = value;
				active = true;
				ConditionUpdated();
			}
		}
		protected abstract T ConditionValue(TutorialStateDef.NameAndParams condition);

		bool active;
		T lastValue = default(T);
	}

	// Continuous condition that handles values of an arbitrary type T
	public abstract class MultiConditionHandler<T> : TutorialConditionHandler {
		public override bool CheckCondition(TutorialStateDef.NameAndParams condition) {
			return CheckCondition(ConditionValue(condition));
		}
		protected override void AddCondition(TutorialStateDef.NameAndParams condition) {
			conditions.Add(ConditionValue(condition));
		}
		protected override void RemoveCondition(TutorialStateDef.NameAndParams condition) {
			conditions.Remove(ConditionValue(condition));
		}
		protected void ValueUpdated(T value) {
			// Values that no waiting condition asked for are ignored. Two conditions that map to
			// the same value add it twice, and removing one of them still leaves the other.
			if (conditions.Contains(value)) {
				ConditionUpdated();
			}
		}
		protected abstract T ConditionValue(TutorialStateDef.NameAndParams condition);
		protected abstract bool CheckCondition(T condition);

		List<T> conditions = new List<T>();
	}
}
