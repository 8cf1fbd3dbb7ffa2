/*
 * Base for loot items that move into place, drift, scale and rotate. Appear jumps the item to a
 * start point, tweens it to its target, then calls the callback and ItemAppeared, which subclasses
 * override. MoveTo pauses floating during a move and resumes it once both axis tweens finish,
 * tracked by a shared counter. Floating is a per-frame hook that swings the item around an anchor
 * captured when floating starts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.Loot
{
	public class ChestItem : Drawable
	{
		public Action<ChestItem> OnDismiss;
		public Action ReturnToPool;

		public bool CanShow = false;
		
		protected int topCardOffset = 0;

		private float floatT;
		private float floatSpeed = 10;
		private float floatMaxX = 20;
		private float floatMaxY = 20;
		private float floatOffsetX;
		private float floatOffsetY;
		private float floatAnchorX;
		private float floatAnchorY;
		
		protected bool appearComplete;
		protected Action<ChestItem> appearCallback;

		private bool wasFloating = false;
		private bool floating = false;

		protected SimpleTween rotateTween = new SimpleTween();
		protected SimpleTween scaleTween = new SimpleTween();
		private SimpleTimer delayTimer = new SimpleTimer();

		private CountWaiter moveCounter = new CountWaiter();
		private SimpleTween xTween = new SimpleTween();
		private SimpleTween yTween = new SimpleTween();

		public ChestItem()
			: base()
		{
		}

		public virtual Drawable ClickDrawable { get { return null; } }

		public void Appear(Vector3 appearLocation, Vector2 startLocation, Action<ChestItem> callback = null, float time = 0.2f)
		{
			SoundPlayer.Instance.PlaySound(64, 0.5f);

			appearCallback = callback;
			// Floating starts before the moves, so MoveTo records it as active and restarts it
			// after arrival, anchored at the final position.
			StartFloat();
			Alpha = 1;
			ScaleX = ScaleY = 1;
			// The zero-time move places the item at the start point at once, and the timed move
			// then tweens from there.
			MoveTo(startLocation.x, startLocation.y, null, 0);
			MoveTo(appearLocation.x, appearLocation.y, AppearComplete, time);
		}

		private void AppearComplete()
		{
			if (appearCallback != null)
				appearCallback(this);

			appearComplete = true;
			ItemAppeared();
		}

		public virtual void Dismiss()
		{
		}

		protected virtual void ItemAppeared()
		{
		}

		public void RotateTo(float toRotation, SimpleTweenFinish callback = null, float time = 0.2f)
		{
			if (rotateTween.Active)
				rotateTween.Stop();

			rotateTween.Init(delegate (float rot) { Rotation = rot; }, SimpleTween.EaseLinear, rotation, toRotation, time);
			rotateTween.OnFinish = callback;
		}

		public virtual void MoveTo(float toX, float toY, SimpleTweenFinish callback = null, float time = 0.2f)
		{
			// Floating is halted so the per-frame float and the tweens do not both set X and Y;
			// the completion delegate restarts it only if it was on.
			wasFloating = floating;
			EndFloatInternal();

			moveCounter.Init(delegate { if (wasFloating) StartFloat(); if (callback != null) callback(); } );

			if (time == 0)
			{
				X = toX;
				Y = toY;
				moveCounter.Go();
			}
			else
			{
				xTween.Stop();
				xTween.Init(delegate (float x) { X = x; }, SimpleTween.EaseLinear, X, toX, time);
				// There is one Wait per axis, so the completion delegate runs only after both
				// tweens call WaitDone.
				moveCounter.Wait();
				xTween.OnFinish = delegate { moveCounter.WaitDone(); };

				yTween.Stop();
				yTween.Init(delegate (float y) { Y = y; }, SimpleTween.EaseLinear, Y, toY, time);
				moveCounter.Wait();
				yTween.OnFinish = delegate { moveCounter.WaitDone(); };
			}
		}

		public void ScaleTo(float start, float end, float time, SimpleTweenFinish callback = null)
		{
			if (scaleTween != null)
				scaleTween.Stop();

			ScaleX = start;
			ScaleY = start;

			scaleTween = new SimpleTween(delegate (float scale) { ScaleX = ScaleY = scale; }, SimpleTween.EaseLinear, start, end, time);
			scaleTween.OnFinish = callback;
		}

		public void ScaleUp(SimpleTweenFinish callback = null)
		{
			ScaleTo(0.1f, 1, 0.2f, callback);
		}

		public virtual int GetWidth()
		{
			return 0;
		}

		public virtual int GetHeight()
		{
			return 0;
		}

		public void StartFloat()
		{
			if (floating)
				return;

			floating = true;
			floatAnchorX = X;
			floatAnchorY = Y;
			floatT = 0;

			// Each axis gets a frequency between 0.2 and 0.6 cycles per second; for example, a
			// random value of 0.5 gives 0.4, a 2.5 second period.
			floatSpeed = 0.6f;
			float minSpeed = 0.2f;
			floatOffsetX = minSpeed + (float)Utils.RandomDouble() * (floatSpeed - minSpeed);
			floatOffsetY = minSpeed + (float)Utils.RandomDouble() * (floatSpeed - minSpeed);

			EnterFrameManager.Instance.Add(this, UpdateFloat);
		}

		public void UpdateFloat(float timeElapsed)
		{
			floatT += timeElapsed;

			// The sine on X and cosine on Y keep the item within 3 units of the anchor.
			float x = floatAnchorX + 3 * (float)Math.Sin(Math.PI * 2 * floatT * floatOffsetX);
			float y = floatAnchorY + 3 * (float)Math.Cos(Math.PI * 2 * floatT * floatOffsetY);

			X = x;
			Y = y;
		}

		public void EndFloat()
		{
			// Clearing wasFloating keeps a pending MoveTo completion from restarting the float.
			wasFloating = false;
			EndFloatInternal();
		}

		private void EndFloatInternal()
		{
			if (!floating)
				return;

			floating = false;

			EnterFrameManager.Instance.Remove(this);
		}
	}
}
