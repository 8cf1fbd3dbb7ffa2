using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.VisualEffects
{
	/// <summary>
	/// Text centred on x that floats 50 px up over 1.2 s and fades out over the last 0.4 s, then
	/// removes itself and runs the callback. In the amount overloads %AMOUNT% in the text stands
	/// for the formatted amount, and AddAmount adds to it and restarts the float.
	/// </summary>
	public class FloatText
	{
		private Action callback;
		public bool Active;
		private Drawable parentClip;
		private Drawable text = new Drawable();
		private string textString;
		private double amount;
		private int x, y;
		private float height = 50f;
		private float time = 1.2f;
		private float fadeTime = 0.4f;
		private SimpleTween yTween = new SimpleTween();
		private SimpleTween alphaTween = new SimpleTween();
		private SimpleTimer beginFade = new SimpleTimer();

		public Drawable Clip { get { return text; } }

		public float TextAlpha { get { return text.Alpha; } }

		public float DistanceTo(int x, int y)
		{
			return new Vector2(x - this.x, y - this.y).magnitude;
		}

		public void Play(double amount, string textString, Color color, int x, int y, Action callback, Drawable parentClip)
		{
			this.amount = amount;
			Play(textString, color, x, y, callback, parentClip);
		}

		public void Play(string textString, Color color, int x, int y, Action callback, Drawable parentClip)
		{
			this.textString = textString;
			this.callback = callback;
			this.parentClip = parentClip;
			this.x = x;
			this.y = y;
			Active = true;
			text.MouseEnabled = false;
			text.Tint = color;
			parentClip.addChild(text);
			Float();
		}

		public void AddAmount(double amount)
		{
			this.amount += amount;
			Float();
		}

		private void Float()
		{
			text.SetText(textString.Replace("%AMOUNT%", Utils.FormatBigNumber(amount)), "Tiamat16", "left", 1f);
			text.X = x - text.TextWidth / 2;
			text.Alpha = 1;
			alphaTween.Stop();
			yTween.Init(t => { text.Y = t; }, SimpleTween.QuadEaseOut, y, y - height, time, true);
			beginFade.Stop();
			beginFade.Start(time - fadeTime, () =>
			{
				alphaTween.Init(a => { text.Alpha = a; }, SimpleTween.EaseLinear, 1, 0, fadeTime);
				alphaTween.OnFinish = Finish;
			});
		}

		public void Finish()
		{
			parentClip.removeChild(text);
			if (callback != null)
				callback();
			Active = false;
		}
	}
}
