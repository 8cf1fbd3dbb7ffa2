/*
 * Loops a hint animation: a finger presses the hero in one formation slot, drags a translucent,
 * enlarged copy of it to another slot, and lets go. Init supplies the two slots and must come
 * before Start. Start runs a state machine in which DoNextState sets up each step, a tween drives
 * UpdateAnimation frame by frame, AnimationFinished and DoWait add a pause, and StateDone moves to
 * the next step, wrapping back to MoveToCrusader after WaitStartOver. Stop hides everything and
 * halts the tween and the timer.
 */
namespace CrusadersGame.GameScreen
{
	using UnityGameEngine.Display;
	using UnityGameEngine.Utilities;

	public class FormationFingerDragAnimation : Drawable
	{
		private Drawable finger = new Drawable();
		private Drawable crusader = new Drawable();
		private FormationSlot from;
		private FormationSlot to;
		private SimpleTween animationTween = new SimpleTween();
		private SimpleTimer waitTimer = new SimpleTimer();
		private AnimationState state;
		private bool active;
		/// <summary>
		/// Positions captured at the start of each state. UpdateAnimation offsets from them, so
		/// each tween moves relative to where the previous state left the finger and the hero.
		/// </summary>
		private float fingerBaseX;
		private float fingerBaseY;
		private float crusaderBaseX;
		private float crusaderBaseY;
		/// <summary>
		/// The finger graphic is shifted back by this amount inside its holder, so holder
		/// coordinates add it to line the finger up with a slot position.
		/// </summary>
		private static readonly float FingerOffsetX = 170.0f;
		private static readonly float FingerOffsetY = 170.0f;
		private float? waitAfter;
		private static UnityGameEngine.Utilities.SimpleTween.TweenFunction bse;




		public FormationFingerDragAnimation()
		{
			crusader.Alpha = 0;
			finger.Alpha = 0;

			var fingerGraph = new Drawable("Finger");
			fingerGraph.X = -FingerOffsetX;
			fingerGraph.Y = -FingerOffsetY;

			finger.addChild(fingerGraph);
			addChild(crusader);
			addChild(finger);

			// A large Z puts the animation in front, and mouse input passes through it.
			Z = 99999;

			MouseEnabled = false;
			MouseChildren = false;
		}

		private enum AnimationState
		{
			FirstState,
			MoveToCrusader,
			TapDown,
			DragStarted,
			DragUp,
			DragOver,
			DragDown,
			Release,
			WaitStartOver,
			LastState
		}

		public void Start()
		{
			if (active)
				return;
			active = true;

			state = AnimationState.MoveToCrusader;
			DoNextState();
		}

		private void DoNextState()
		{
			float? animationTime = null;
			// waitAfter is reset for every state. A state with neither a tween nor a wait still
			// pauses for 0.1 s.
			waitAfter = null;
			SimpleTween.TweenFunction f = SimpleTween.EaseLinear;

			switch (state)
			{
				case AnimationState.MoveToCrusader:
					crusader.Alpha = 0;
					finger.Alpha = 0.8f;
					finger.Rotation = -25;
					// The finger starts below and to the right of the source slot. The
					// MoveToCrusader tween brings it 110 left and 80 up, ending at slot + offset +
					// (25, 40).
					finger.X = from.SlotBasePosition.x + FingerOffsetX + 135;
					finger.Y = from.SlotBasePosition.y + FingerOffsetY + 120;

					animationTime = 0.25f;
					waitAfter = 0.2f;
					break;
				case AnimationState.TapDown:
					animationTime = 0.15f;
					waitAfter = 0.1f;
					break;
				// DragStarted has no tween. It only shows the hero copy at 60% opacity and 1.5x
				// size, 30 px below the slot, and then waits.
				case AnimationState.DragStarted:
					crusader.Alpha = 0.6f;
					crusader.ScaleX = 1.5f;
					crusader.ScaleY = 1.5f;
					crusader.X = from.SlotBasePosition.x;
					crusader.Y = from.SlotBasePosition.y + 30;

					waitAfter = 0.1f;
					break;
				case AnimationState.DragUp:
					animationTime = 0.4f;
					break;
				case AnimationState.DragOver:
					animationTime = 0.45f;
					break;
				case AnimationState.DragDown:
					animationTime = 0.2f;

					waitAfter = 0.15f;
					waitAfter = 0.15f;

					break;
				case AnimationState.Release:
					animationTime = 0.2f;

					break;
				case AnimationState.WaitStartOver:
					crusader.ScaleX = 1;
					crusader.ScaleY = 1;
					to.ScaleFormationCircleNormal();
					crusader.X = to.SlotBasePosition.x;
					crusader.Y = to.SlotBasePosition.y;
					animationTime = 0.2f;
					waitAfter = 0.25f;
					break;
			}

			fingerBaseX = finger.X;
			fingerBaseY = finger.Y;
			crusaderBaseX = crusader.X;
			crusaderBaseY = crusader.Y;

			if (animationTime.HasValue)
			{
				animationTween.Init(UpdateAnimation, f, 0, 1, animationTime.Value, false);
				animationTween.OnFinish = AnimationFinished;
				// Applies t = 0 at once, so the first frame is placed before the tween ticks.
				UpdateAnimation(0);
			}
			else
			{
				if (!waitAfter.HasValue)
					waitAfter = 0.1f;

				DoWait();
			}

		}

		private void UpdateAnimation(float t)
		{
			switch (state)
			{
				case AnimationState.MoveToCrusader:
					finger.X = fingerBaseX - t * 110;
					finger.Y = fingerBaseY - t * 80;
					break;
				case AnimationState.TapDown:
					finger.Rotation = (1 - t) * -25;
					finger.Y = fingerBaseY - t * 30;
					break;
				case AnimationState.DragUp:
					finger.X = fingerBaseX - t * 15;
					finger.Y = fingerBaseY - t * 80;

					crusader.X = crusaderBaseX - t * 15;
					crusader.Y = crusaderBaseY - t * 80;
					break;
				case AnimationState.DragOver:
					// The finger and the hero move by the same delta, so the hero stays under the
					// finger.
					var fingerTargetX = to.SlotBasePosition.x - 15 + FingerOffsetX;
					var fingerTargetY = to.SlotBasePosition.y - 70 + FingerOffsetY;

					var ddX = fingerTargetX - fingerBaseX;
					var ddY = fingerTargetY - fingerBaseY;

					finger.X = fingerBaseX + t * ddX;
					finger.Y = fingerBaseY + t * ddY;
					crusader.X = crusaderBaseX + t * ddX;
					crusader.Y = crusaderBaseY + t * ddY;
					break;
				// DragDown moves both until the hero sits 30 px below the target slot, the same
				// offset DragStarted used at the source slot.
				case AnimationState.DragDown:
					var targetCrusaderX = to.SlotBasePosition.x;
					var targetCrusaderY = to.SlotBasePosition.y + 30;
					var cdX = targetCrusaderX - crusaderBaseX;
					var cdY = targetCrusaderY - crusaderBaseY;
					finger.X = fingerBaseX + t * cdX;
					finger.Y = fingerBaseY + t * cdY;
					crusader.X = crusaderBaseX + t * cdX;
					crusader.Y = crusaderBaseY + t * cdY;
					break;
				case AnimationState.Release:
					finger.Rotation = t * -25;
					finger.Y = fingerBaseY - t * 30;
					break;
				case AnimationState.WaitStartOver:
					finger.Alpha = (1 - t) * 0.8f;
					break;
			}
		}

		private void DoWait()
		{
			if (waitAfter.HasValue)
				waitTimer.Start(waitAfter.Value, StateDone);
			else
				StateDone();
		}

		private void AnimationFinished()
		{

			switch (state)
			{
				// The target circle grows only once the hero has landed, and WaitStartOver shrinks
				// it back.
				case AnimationState.DragDown:
					to.ScaleFormationCircleBig();
					break;
			}

			DoWait();
		}

		private void StateDone()
		{
			// move onto next state
			state = (AnimationState)((int)state + 1);
			// Wrapping skips FirstState, so the loop keeps running from MoveToCrusader until Stop
			// is called.
			if (state == AnimationState.LastState)
				state = AnimationState.MoveToCrusader;

			DoNextState();
		}

		public void Stop()
		{
			// Before the first Start, active is false, so Init's call to Stop returns before it
			// touches the unset target slot.
			if (!active)
				return;
			active = false;

			finger.Alpha = 0;
			crusader.Alpha = 0;
			animationTween.Stop();
			waitTimer.Stop();
			to.ScaleFormationCircleNormal();
		}

		public void Init(FormationSlot from, FormationSlot to)
		{
			Stop();

			this.from = from;
			this.to = to;

			// Detaching the handler before attaching it keeps repeated Init calls from stacking
			// handlers.
			crusader.OnGraphicLoaded -= CrusaderLoaded;

			if (from.HasHero)
			{
				crusader.OnGraphicLoaded += CrusaderLoaded;
				crusader.LoadFromGraphicID(from.GetHero().Def.Graphic);
			}

		}

		private void CrusaderLoaded(Drawable d)
		{
			// Shows the hero's graphic frozen on its first frame.
			crusader.SetSequence(0, 0);
			crusader.gotoAndStop(0);
		}
	}
}
