/*
 * Plays a one-shot hit animation at a point. Play attaches a single reused sprite to the given
 * parent; when the animation ends, Finish detaches it, runs the callback and clears Active.
 * Because the sprite and the callback field are shared, a second Play before Finish moves the same
 * sprite and replaces the earlier callback.
 */
using System;
using UnityEngine;

using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace CrusadersGame.GameScreen.VisualEffects
{
	public class ClickSlash
	{
		private Action callback;
		public bool Active;
		private Drawable parentClip;
		private Drawable smack = new Drawable("EffectSmack");

		string[] clicks = new string[3]
		{
			"Effect_ClickDamage",
			"Effect_ClickDamage",
			"Effect_ClickDamage"
		};

		#region Methods

		public ClickSlash()
		{

		}

		public void Play(int x, int y, System.Action callback, Drawable parentClip)
		{
			this.callback = callback;
			this.parentClip = parentClip;
			Active = true;
			smack.MouseEnabled = false;

			smack.LoadFromGraphicName(clicks[Utils.GetRandom(0, clicks.Length)]);

			

			smack.X = x;
			smack.Y = y;
			smack.Z = y + 65;
			smack.rotation = (float)Utils.RandomDouble() * 50f;
			smack.SetFramerate(60);
			smack.StopAtEnd = true;
			smack.gotoAndPlay(0, Drawable.PlayMode.Forwards);
			smack.AnimationCompleted = d => Finish();

			parentClip.addChild(smack);
		}

		public void Finish()
		{
			parentClip.removeChild(smack);
			if (callback != null)
				callback();
			Active = false;
		}
	}
	#endregion
}
