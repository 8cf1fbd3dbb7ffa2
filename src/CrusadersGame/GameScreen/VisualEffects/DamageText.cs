/*
 * Shows a floating damage number above a monster that pops in, rises and fades, and that can keep
 * growing as more damage lands. Every Play overload ends in the string version, which starts the
 * tweens and a fade timer. The timer calls Fadeout, whose alpha tween ends in Finish. AddDamage
 * goes through UpdateText, which restarts the rise, pops the scale and postpones the fade.
 */
using System;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.VisualEffects
{
	public class DamageText
	{
		private Action callback;
		public bool Active;
		private Drawable parentClip;
		private Monster parentMonster;
		Drawable textHolder = new Drawable();
		DropShadowText text = new DropShadowText();
		float height = 30;
		float time = 0.9f;
		string font = "Tiamat36";

		SimpleTween yTween = new SimpleTween();
		SimpleTween scaleTween = new SimpleTween();
		SimpleTween alphaTween = new SimpleTween();
		SimpleTimer beginFade = new SimpleTimer();
		private float startY;
		private float startX;
		private float parentStartX;
		private double damage;
		private float updateScale = 1f;

		// Custom Clip.
		private UniformScaledGraphic customClip;
		private bool fadingOut;
		private float yOffset;
		/// <summary>
		/// updateScale grows by 0.05 per UpdateText, starting from 0.5, until it reaches this cap,
		/// which takes about 30 updates. climb_limit caps how far above startY repeated updates
		/// keep lifting the text.
		/// </summary>
		const float max_scale = 2.0f;
		const float climb_limit = 120f;

		#region Methods
		public DamageText()
		{
			textHolder.addChild(text);
		}

		public Drawable Clip { get { return textHolder; } }

		public void Play(double damage, Color color, int x, int y, Action callback, Drawable parentClip,
			Monster parentMonster, int? customClipGraphicId = null)
		{
			this.damage = damage;
			Play(damage.FormatBigNumber(true), color, x, y, callback, parentClip, parentMonster, customClipGraphicId);
		}

		public void AddDamage(double damage)
		{
			this.damage += damage;
			UpdateText(this.damage.FormatBigNumber(true));
		}

		public void Play(double damageAmount, string textString, Color color, int x, int y, Action callback,
			Drawable parentClip, Monster parentMonster, int? customClipGraphicId = null)
		{
			damage = damageAmount;
			Play(textString, color, x, y, callback, parentClip, parentMonster, customClipGraphicId);
		}
		
		public void Play(string textString, Color color, int x, int y, Action callback, Drawable parentClip,
			Monster parentMonster, int? customClipGraphicId = null)
		{
			startY = y - 30;
			startX = x;
			updateScale = 0.5f;
			this.callback = callback;
			this.parentClip = parentClip;
			this.parentMonster = parentMonster;
			Active = true;
			textHolder.MouseEnabled = false;
			// parentMonster's X is read here, so parentMonster must not be null. UpdateText uses
			// this starting X to make the text follow the monster sideways.
			parentStartX = parentMonster.X;
			textHolder.X = x;
			textHolder.Y = y;
			yOffset = 0f;


			text.SetText(textString, font, "left");
			text.Tint = color;
			text.X = -text.TextWidth / 2;
			text.Y = -text.TextHeight / 2;

			if (parentClip == null)
			{
				Debug.Log("What?");
			}else
				parentClip.addChild(textHolder);

			textHolder.ScaleX = 0.5f;
			textHolder.ScaleY = 0.5f;
			// Clearing the finish handlers and stopping the fade timer keeps a previous run of
			// this reused object from calling Finish partway through the new one.
			scaleTween.OnFinish = null;
			alphaTween.OnFinish = null;
			beginFade.Stop();
			// With time at 0.9, the text fades in over 0.18 s and scales from 0.3 to 0.7 over 0.18
			// s. It rises 30 units from startY over the full 0.9 s, and the fade timer fires at
			// 0.63 s.
			alphaTween.Init(f =>
			{
				textHolder.Alpha = f;
			}, SimpleTween.QuadEaseIn, 0.0f, 1.0f, time * 0.2f, false);
			scaleTween.Init(s =>
			{
				textHolder.ScaleX = s;
				textHolder.ScaleY = s;
			}, SimpleTween.EaseLinear, 0.3f, 0.7f, time * 0.2f, false);
			yTween.Init(t =>
			{
				textHolder.Y = t + yOffset;
			}, SimpleTween.QuadEaseOut, startY, startY - height, time, true);

			beginFade.Start(time * 0.7f, Fadeout);

			// Create a custom clip.
			if (customClipGraphicId != null)
			{
				// The optional icon is a 64-by-64 graphic from the static pool, centred above the
				// text with a 3-unit gap.
				customClip = customClipPool.GetNextObject();
				customClip.SetSize(64, 64);
				customClip.SetGraphicByID(customClipGraphicId.Value);
				textHolder.addChild(customClip);

				customClip.X = -customClip.MaxWidth * 0.5f;
				customClip.Y = -customClip.MaxHeight - 3;
			}
		}

		/// <summary>
		/// Reverses the pop-in over 0.27 s; Finish runs once the alpha reaches 0.
		/// </summary>
		public void Fadeout()
		{
			fadingOut = true;
			alphaTween.Init(f =>
			{
				textHolder.Alpha = f;
			}, SimpleTween.QuadEaseIn, 1f, 0f, time * 0.3f, false);
			scaleTween.Init(s =>
			{
				textHolder.ScaleX = s;
				textHolder.ScaleY = s;
			}, SimpleTween.EaseLinear, 0.7f, 0.3f, time * 0.3f, false);
			alphaTween.OnFinish = Finish;
		}

		public void Finish()
		{
			if (!Active)
				return;
			fadingOut = false;
			if (parentClip != null)
				parentClip.removeChild(textHolder);

			if (customClip != null)
			{
				customClip.Clear();
				customClip.RemoveFromParent();
				customClipPool.ReturnObject(customClip);
				customClip = null;
			}

			if (callback != null)
				callback();
			Active = false;
		}

		/// <summary>
		/// yOffset is added to every y-tween value, so this shifts the text up by bumpSize from the
		/// next tween update onward.
		/// </summary>
		internal void BumpUp(float bumpSize)
		{
			yOffset -= bumpSize;
		}

		private static ObjectPool<UniformScaledGraphic> customClipPool = new ObjectPool<UniformScaledGraphic>();

		internal void UpdateText(string textString)
		{
			text.SetText(textString, font, "left");
			text.X = -text.TextWidth / 2;
			text.Y = -text.TextHeight / 2;
			scaleTween.Init(s =>
			{
				textHolder.ScaleX = s;
				textHolder.ScaleY = s;
			}, SimpleTween.EaseLinear, updateScale - 0.4f, updateScale, time * 0.2f, false);

			// The text keeps climbing only while it sits less than 120 above startY; beyond that,
			// the previous rise is left to run out.
			var px = System.Math.Abs(startY - textHolder.Y);
			if(px < climb_limit)
				yTween.Init(t =>
				{
					textHolder.Y = t + yOffset;
				}, SimpleTween.QuadEaseOut, textHolder.Y, textHolder.Y - height, time, true);

			if (updateScale < max_scale)
				updateScale += 0.05f;

			// Track the monster sideways. With parentStartX at 500, the monster now at 520 and
			// startX at 300, px is -20 and X becomes 320.
			px = parentStartX - parentMonster.X;

			if (parentMonster != null)
			{
				textHolder.X = startX - px;
			}

			if (fadingOut)
			{
				alphaTween.Init(f =>
				{
					textHolder.Alpha = f;
				}, SimpleTween.QuadEaseIn, 1f, 0f, time * 0.3f, false);
				alphaTween.OnFinish = Finish;
			}
			else
				alphaTween.Init(f =>
				{
					textHolder.Alpha = f;
				}, SimpleTween.QuadEaseIn, 0.0f, 1.0f, time * 0.15f, false);

			// This last Init overrides the branch above, ramping alpha from its current value back
			// to 1. The fade timer then restarts, so fade-out begins 0.63 s after the latest
			// update.
			alphaTween.Stop();
			alphaTween.Init(f =>
			{
				textHolder.Alpha = f;
			}, SimpleTween.QuadEaseIn, textHolder.Alpha, 1.0f, time * 0.2f, false);
			beginFade.Stop();
			beginFade.Start(time * 0.7f, Fadeout);
		}
	}
	#endregion
}
