/*
 * Moves a character in a straight line to a given point at a given speed, optionally playing a
 * jump sequence followed by another sequence. It completes once the travel time has passed. Start
 * records the destination and the graphic's current sequence, then optionally waits a delay.
 * DoJump then starts the movement tween through JumpTo and a timer of the same length that calls
 * Complete. Deactivate puts the original sequence back.
 */
using System;
using UnityGameEngine.Utilities;
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.Formations.Character
{
	public class FormationCharacterAnimationLeap : FormationCharacterAnimation
	{
		int? jumpSequence;
		int originalSequence;
		SimpleTween jumpTween = new SimpleTween();
		Vector2 endLoc = new Vector2();
		float speed;

		BlurLine blur = new BlurLine();

		float jumpTime = 1.5f;

		Drawable dustPuff = new Drawable();

		SimpleTimer delayTimer = new SimpleTimer();

		public FormationCharacterAnimationLeap(FormationCharacter parentChar) : base(parentChar)
		{

		}

		public void Start(Vector2 endLoc, float speed, int? jumpSequence, Action<bool> doneCallback, bool repeatAnimation = true, int? followAnimation = null, float? delay = null)
		{
			this.endLoc = endLoc;
			this.speed = speed;
			this.jumpSequence = jumpSequence;
			this.doneCallback = doneCallback;
			// Captured before anything changes the sequence, so Deactivate can restore it.
			this.originalSequence = character.HeroGraphic.GetSequence();
			base.Start();
			
			// Faces the graphic toward the destination: left when the destination lies left of the
			// character.
			character.HeroGraphic.ScaleX = endLoc.x < character.X ? -1 : 1;

			if (jumpSequence != null)
			{
				character.HeroGraphic.SetSequence(jumpSequence.Value, 0, false);
				character.HeroGraphic.gotoAndPlay(0);
				character.HeroGraphic.StopAtEnd = !repeatAnimation;
				if (followAnimation != null && !repeatAnimation)
				{
					// When the jump sequence plays only once, its end switches to the follow-up
					// sequence. Clearing AnimationCompleted first keeps this from running again.
					character.HeroGraphic.AnimationCompleted += (Drawable d) =>
					{
						d.AnimationCompleted = null;
						d.SetSequence(followAnimation.Value, 0, false);
						d.gotoAndPlay(0);
					};
				}
			}

			if (delay != null)
			{
				delayTimer.Start(delay.Value, DoJump, false);
			}
			else
			{
				DoJump();
			}
		}

		private void DoJump()
		{
			jumpTime = JumpTo(endLoc, speed, 0, true);
			new SimpleTimer(jumpTime, JumpDone);
		}

		protected float JumpTo(Vector2 target, float speed, float height = 0, bool showBlur = true, Action callback = null)
		{
			Vector2 startLoc = new Vector2(character.X, character.Y);

			blur.Init(35, 0.45f, -1);
			// The blur is positioned and faded whether or not it was added to the layer.
			if (showBlur)
			{
				character.CharacterLayer.addChild(blur);
			}
			blur.X = character.X;
			blur.Y = character.Y - 100;
			blur.Fade();

			// Travel time depends only on horizontal distance: 1200 pixels at speed 3000 takes
			// 0.4. A destination straight above or below gives 0.
			float duration = (float)Math.Abs(startLoc.x - target.x) / speed;

			jumpTween.Init(
				(float percent) => 
				{
					JumpUpdate(startLoc, target, height, percent);
				}, 
				SimpleTween.EaseLinear, 
				0, 
				1, 
				duration);
			jumpTween.OnFinish = null;
			if (callback != null)
				jumpTween.OnFinish = () =>
				{
					callback();
				};

			AddDustPuff();

			return duration;
		}

		protected void JumpUpdate(Vector2 start, Vector2 end, float jumpHeight, float percent)
		{
			// Linearly interpolates between the two points and adds a sine arc that peaks at
			// mid-jump with jumpHeight. DoJump passes 0, so leaps here follow a straight line.
			Vector2 nextLoc = start * (1 - percent) + end * percent;
			nextLoc.y += (float) System.Math.Sin(percent * Math.PI) * -jumpHeight;
			character.SetHeroPos(nextLoc, true);
			// The blur trail runs from the start to the current point, both raised 100 pixels.
			blur.SetLine(nextLoc - new Vector2(0, 100), start - new Vector2(0, 100));
			blur.Z = character.Z - 1;
		}
 
		protected override void Deactivate(bool finished)
		{
			character.HeroGraphic.SetSequence(originalSequence, 0, false);
			character.HeroGraphic.gotoAndStop(0);

			base.Deactivate(finished);
		}

		protected void JumpDone()
		{
			Complete();
		}

		public override void Pause()
		{
			base.Pause();
			character.HeroGraphic.stop();
			jumpTween.Pause();
		}

		public override void Resume()
		{
			base.Resume();
			character.HeroGraphic.play(UnityGameEngine.Display.Drawable.PlayMode.Forwards);
			jumpTween.Resume();
		}
	}
}
