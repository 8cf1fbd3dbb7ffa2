using System;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.VisualEffects
{
	/// <summary>
	/// One-shot melee hit animation. Active stays true from Play until the animation ends, after
	/// which the instance can be played again.
	/// </summary>
	public class MeleeHit
	{
		private Action callback;
		public bool Active;
		private Drawable parentClip;
		private Drawable hit = new Drawable("Effect_MeleeHit");

		/// <summary>
		/// Without a z the hit sorts by its y.
		/// </summary>
		public void Play(int x, int y, Action callback, Drawable parentClip, float? z = null)
		{
			this.callback = callback;
			this.parentClip = parentClip;
			Active = true;
			hit.MouseEnabled = false;
			hit.X = x;
			hit.Y = y;
			hit.Z = z ?? y;
			hit.StopAtEnd = true;
			hit.gotoAndPlay(0, Drawable.PlayMode.Forwards);
			hit.AnimationCompleted = d => Finish();
			parentClip.addChild(hit);
		}

		public void Finish()
		{
			parentClip.removeChild(hit);
			if (callback != null)
				callback();
			Active = false;
		}
	}
}
