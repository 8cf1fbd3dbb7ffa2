/*
 * Draws one hero's portrait in a formation wheel wedge, with an optional swap icon. A yellow
 * additive copy of the portrait pulses over it while the hero can be recruited. Init sets the
 * portrait and decides whether the flash and the swap icon are shown. OnLayoutFinished places the
 * swap icon from the direction to the wheel centre and the wedge thickness. flashHeroPortrait
 * restarts its own tween when it finishes, so the pulse repeats.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.VisualEffects;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GamePad
{
	public class FormationWheelWedgeDisplay : Drawable
	{
		private UniformScaledGraphic heroPortrait = new UniformScaledGraphic();

		private UniformScaledGraphic swapIcon = new UniformScaledGraphic("BottomBar_SwapIcon", 48, 48, 1f);

		private UniformScaledGraphic heroPortraitFlash = new UniformScaledGraphic();

		private SimpleTween flashHeroAvailable = new SimpleTween();
		/// <summary>
		/// Only TimeLeft is read from this timer; it sets both the length and the start value of
		/// each pulse.
		/// </summary>
		private SimpleTimer flashTimer = new SimpleTimer(2f);

		public FormationWheelWedgeDisplay()
		{
			heroPortraitFlash.Alpha = 0;
			heroPortraitFlash.SetTint(Color.yellow);
			heroPortraitFlash.Additive = true;
		}

		public void Init(ActiveCampaignData activeData, Hero hero, bool benchHero, bool swappable)
		{
			HeroDef def = hero.Def;

			int size = 120;

			heroPortrait.SetSize(size, size, 1f);
			heroPortrait.SetGraphicByID(def.PortraitGraphic);
			// The def's portrait centre offset is scaled by 0.7 and negated, so the portrait's
			// focal point lands on the wedge origin.
			heroPortrait.X = -def.PortraitCenterOffset.x * .7f;
			heroPortrait.Y = -def.PortraitCenterOffset.y * .7f;

			removeChild(swapIcon);
			addChild(heroPortrait);

			// The flash needs three things: an unrecruited hero (Level below 1), enough gold for
			// LevelCost, and the hero handler allowing the purchase.
			if (hero.Level < 1 && activeData.Gold >= hero.LevelCost && activeData.HeroHandler.CanPurchaseHero(hero.Def.ID))
			{
				addChild(heroPortraitFlash);
				heroPortraitFlash.SetGraphicByID(def.PortraitGraphic);
				heroPortraitFlash.SetSize(size, size, 1f);
				heroPortraitFlash.X = heroPortrait.X;
				heroPortraitFlash.Y = heroPortrait.Y;

				// Checking Active stops a repeated Init from restarting a pulse that is already
				// running.
				if (!flashHeroAvailable.Active)
				{
					flashHeroPortrait();
				}
			}
			else
			{
				removeChild(heroPortraitFlash);
			}

			if (swappable)
			{
				addChild(swapIcon);
				swapIcon.X = 0;
				swapIcon.Y = 0;
			}
		}

		public void OnLayoutFinished(Vector2 dirToCenter, float thickness)
		{
			dirToCenter = dirToCenter.normalized;
			float rotation = 57f * Mathf.Deg2Rad;

			// Swap icon
			Vector2 rotatedIconVec = Utils.RotatePoint(dirToCenter, rotation) * (thickness / 2 + 17f);
			// The icon is rotated 57 degrees from the centre direction, then pulled inward by half
			// its larger side. Example: thickness 100 gives a radius of 67, and a 48-pixel icon
			// moves in by 24 to 43.
			Vector2 newP2 = rotatedIconVec - rotatedIconVec.normalized * Mathf.Max(swapIcon.Width / 2, swapIcon.Height / 2);

			swapIcon.X = newP2.x - swapIcon.MaxWidth / 2;
			swapIcon.Y = newP2.y - swapIcon.MaxHeight / 2;
		}

		private void flashHeroPortrait()
		{
			flashHeroAvailable.Init(delegate (float t)
			{
				// The tween runs t from π·T/2 down to 0 over T seconds, and alpha = 0.3·sin t. If
				// T is 2, t goes from π to 0, so alpha rises from 0 to 0.3 and falls back to 0.
				heroPortraitFlash.Alpha = (float)Math.Sin(t) * 0.3f;
			}, SimpleTween.EaseLinear, (Mathf.PI * flashTimer.TimeLeft / 2), 0, flashTimer.TimeLeft, false);
			flashHeroAvailable.OnFinish = delegate ()
			{
				flashHeroPortrait();
			};
		}
	}
}
