/*
 * Animates a text label in an arc: Play adds it to a parent, centers it on x, and starts two
 * tweens. The y tween rises over the first third of the time, then ArcTop falls over the remaining
 * two thirds, and the x tween drifts left for the whole time. Finish removes the label, runs the
 * callback and clears Active.
 */
namespace CrusadersGame.GameScreen.VisualEffects
{
	using System;
	using UnityEngine;
	using UnityGameEngine.Display;
	using UnityGameEngine.Utilities;

	public class PopText
	{
		private Action callback;
		public bool Active = false;
		private Drawable parentClip;
		private float startY;
		private Drawable text = new Drawable();
		private float height = 100f;
		private float time = 0.7f;
		private float xRange = 100f;
		private SimpleTween yTween = new SimpleTween();
		private SimpleTween xTween = new SimpleTween();

		public Drawable Clip { get { return text; } }

		public void Play(string textString, Color color, int x, int y, Action callback, Drawable parentClip, float? overrideXRange=null, string font=null)
		{
			// The arc is based 30 pixels above the requested y, and the fall in ArcTop ends 30
			// below that base, back at y.
			this.startY = (float)y - 30f;
			this.callback = callback;
			this.parentClip = parentClip;
			this.Active = true;
			this.text.MouseEnabled = false;
			this.text.X = x;
			this.text.Y = y;
			this.text.SetText(textString, font == null ? "Tiamat16" : font, "left", 1f);
			this.text.Tint = color;
			this.text.X -= this.text.TextWidth / 2;
			if (parentClip == null)
			{
				Debug.Log("What?");
			}
			parentClip.addChild(this.text);
			// Rises from startY to startY − 30 (30% of height) with ease-out in 0.233 s, while x
			// moves linearly left by xRange or its override over 0.7 s.
			this.yTween.Init(new SimpleTweenUpdate((t =>
			{
				this.text.Y = t;
			})), new SimpleTween.TweenFunction(SimpleTween.QuadEaseOut), this.startY, this.startY - this.height * 0.3f, this.time / 3f, true);
			this.xTween.Init(new SimpleTweenUpdate((tx =>
			{
				this.text.X = tx;
			})), new SimpleTween.TweenFunction(SimpleTween.EaseLinear), (float)x, (float)x - (float)(overrideXRange ?? this.xRange), this.time, true);
			this.yTween.OnFinish = new SimpleTweenFinish(this.ArcTop);
		}

        public void SetDepth(float z)
        {
            this.text.Z = z;
        }

		public void ArcTop()
		{
			// Falls with ease-in from startY − 33 to startY + 30 over the remaining 0.467 s, then
			// Finish runs.
			this.yTween.Init(new SimpleTweenUpdate((t =>
			{
				this.text.Y = t;
			})), new SimpleTween.TweenFunction(SimpleTween.QuadEaseIn), this.startY - this.height * 0.33f, this.startY + 30f, 2f * (this.time / 3f), true);
			this.yTween.OnFinish = new SimpleTweenFinish(this.Finish);
		}

		public void Finish()
		{
			// The callback runs before Active is cleared.
			this.parentClip.removeChild(this.text);
			if (this.callback != null)
			{
				this.callback();
			}
			this.Active = false;
		}
	}
}
