/*
 * Animates one card's trip from the chest to a slot, pooled and reused by MultiChestSlot. Init
 * marks it InUse and restarts three linear tweens together: position over the full time, scale
 * from about 20 pixels wide up to 1 over 40% of it, and alpha over 20% of it. It also plays a
 * white glow flash. When the move tween finishes, OnComplete fires; InUse stays true until the
 * owner clears it.
 */
using UnityGameEngine.Display;
using UnityGameEngine.Core;
using System;
using CrusadersGame.GameScreen.Loot;
using CrusadersGame.User;
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Utilities;
using SimpleTween = UnityGameEngine.Utilities.SimpleTween;
using TweenFunction = UnityGameEngine.Utilities.SimpleTween.TweenFunction;

namespace CrusadersGame.Dialogs.MultiChest {
	public class MultiChestSlotFlyCard : Drawable {
		public static float NextSoundTime = 0;
		public bool InUse = false;
		protected Drawable card = new Drawable();
		protected float sx, sy, dx, dy;
		/// <summary>
		/// Progress from 0 to 1, written by moveTween.
		/// </summary>
		public float Time = 0;
		protected SimpleTween moveTween = new SimpleTween();
		protected SimpleTween scaleTween = new SimpleTween();
		protected SimpleTween alphaTween = new SimpleTween();

		public Action<MultiChestSlotFlyCard> OnComplete;

		EffectGlowBoxFlash flash;

		public MultiChestSlotFlyCard() {
			addChild(card);
		} // MultiChestSlotFlyCard

		public void Init(string cardCacheGraphicName, float fromX, float fromY, float toX, float toY, float time, float cardWidth, float cardHeight) {
			if( Utils.GetTimer() > NextSoundTime ) {
				NextSoundTime = Utils.GetTimer() + 100;
			}
			InUse = true;
			// Draw the same image as the grid cards to match
			card.LoadFromGraphicName(cardCacheGraphicName, -1, -1);
			// Centring the image on the origin makes scaling grow around the card's centre and
			// makes toX/toY the target for that centre.
			card.X = -cardWidth / 2;
			card.Y = -cardHeight / 2;
			sx = fromX;
			sy = fromY;
			X = sx;
			Y = sy;
			dx = toX - fromX;
			dy = toY - fromY;
			Time = 0;
			moveTween.Stop();
			moveTween.Init((float t) => {
				Time = t;
				UpdatePosition();
			}, SimpleTween.EaseLinear, 0, 1, time);
			moveTween.OnFinish = Complete;

			// E.g. a cardWidth of 200 gives 0.1.
			float startScale = (20f / cardWidth);
			ScaleX = ScaleY = startScale;
			this.Alpha = 0;
			scaleTween.Stop();
			scaleTween.Init((float s) => ScaleX = ScaleY = s, SimpleTween.EaseLinear, startScale, 1, time * .4f);

			alphaTween.Stop();
			alphaTween.Init((float a) => this.Alpha = a, SimpleTween.EaseLinear, 0, 1, time * 0.2f);
			// The flash keeps the card size from the first Init; later inits only re-add it and
			// restart it.
			if (flash == null)
            {
                flash = new EffectGlowBoxFlash();
                flash.Init(0.2f, (int)card.Width, (int)card.Height, Color.white, 30, 33);
            }
            addChild(flash);
            flash.Go();
            flash.OnFinish = FlashFinished;
            flash.X = card.X;
            flash.Y = card.Y;
		} // Init
		
        private void FlashFinished()
        {
            removeChild(flash);
        } // FlashFinished
        
		public void UpdateBitmapData(string cardCacheGraphicName) {
			card.LoadFromGraphicName(cardCacheGraphicName, -1, -1);
		} // UpdateBitmapData

		protected void Complete() {
			if( OnComplete != null )
				OnComplete(this);
		} // Complete

		/// <summary>
		/// Linear interpolation: with sx 441, dx 200 and Time 0.5, X is 541.
		/// </summary>
		protected void UpdatePosition() {
			X = sx + dx * Time;
			Y = sy + dy * Time;
		} // UpdatePosition
	} // MultiChestSlotFlyCard
} // CrusadersGame.Dialogs.MultiChest
