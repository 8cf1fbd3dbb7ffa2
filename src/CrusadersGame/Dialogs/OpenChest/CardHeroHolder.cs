/*
 * Shows a hero's portrait clipped to a circle over a background graphic, all centered on the
 * holder's origin, and can play a short glow flash. Init looks up the hero's definition and loads
 * its portrait. Each time the portrait or the background finishes loading, Layout repositions the
 * parts and the caller's doneLoading callback runs. ShowFlash, FlashFade and FlashDone chain
 * through one tween to fade the glow in, fade it out, then remove it.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.OpenChest
{
	public class CardHeroHolder : Drawable
	{
		/// <summary>
		/// Mask layer shared by the mask and the portrait it clips.
		/// </summary>
		private const int HeroMaskLayer = 6;

		Drawable background = new Drawable("UI_HeroHolder");
		Drawable mask = new Drawable();
		Drawable hero = new Drawable();
		Drawable textField = new Drawable();
		Drawable glowHolder = new Drawable();
		Drawable glow = new Drawable("GlowBox_Corner");
		SimpleTween glowAlphaTween = new SimpleTween();

		Defs.HeroDef heroDef;

		public float BackgroundWidth { get { return background.Width; } }

		public CardHeroHolder()
		{
            // Children don't receive mouse input. Hits go to the holder, whose area Layout widens
            // to the background's bounds.
            MouseChildren = false;
            addChild(background);
			addChild(mask);
			addChild(hero);
			glowHolder.addChild(glow);
			mask.SetGameObjectName("HeroMask");
			mask.SetMask(HeroMaskLayer);
			// The portrait is clipped by the mask, so only the part inside the drawn circle shows.
			hero.SetMaskedBy(mask);
			hero.OnGraphicLoaded += DrawableDoneLoading;
			background.OnGraphicLoaded += DrawableDoneLoading;
			GameUtils.CircleDrawer.DrawCircle(mask, 27, 27, 360);
		}

		/// <summary>
		/// Can run twice per Init, once for each graphic that loads, so doneLoading may be called
		/// more than once.
		/// </summary>
		void DrawableDoneLoading(Drawable d)
		{
		    Layout(-1,-1);
		    if (doneLoading != null)
		    {
		        doneLoading();
		    }
		}

		Action doneLoading;

		public void Init(int heroID, Action doneLoading = null)
		{
			this.doneLoading = doneLoading;
			if (textField.Parent != null)
			{
				textField.Parent.removeChild(textField);
			}
			heroDef = Defs.CrusadersGameDataSet.Instance.GetHeroDefByID(heroID);
			// When the same portrait is already shown, no load event will fire, so layout and
			// notification run directly.
			if (hero.Graphic != null && hero.Graphic.ID == heroDef.PortraitGraphic)
			{
				DrawableDoneLoading(null);
			}
			else
			{
				hero.LoadFromGraphicID(heroDef.PortraitGraphic);
			}
			textField.Rotation = 0;
		}

		public void Layout(int width, int height)
        {
			// Layout ignores its width and height and centers everything on the holder's origin.
			// The mask's center works out to (0, 0).
			AdditionalMouseRect = new Rect(-background.Width / 2, -background.Height / 2, background.Width, background.Height);
			background.X = -background.Width / 2;
			background.Y = -background.Height / 2;
			glow.X = -glow.Width / 2;
			glow.Y = -glow.Height / 2;
			mask.X = background.X + background.Width / 2;
			mask.Y = background.Y + background.Height / 2;

            hero.ScaleX = 0.5f;
            hero.ScaleY = 0.5f;
            // The portrait is drawn at half scale and shifted back by half its center offset, so
            // that point sits on the mask's center. An offset of (100, 80) puts the portrait at
            // (-50, -40) from the mask.
            hero.X = mask.X - hero.ScaleX * heroDef.PortraitCenterOffset.x;
			hero.Y = mask.Y - hero.ScaleY * heroDef.PortraitCenterOffset.y;

        }

		public void ShowFlash()
		{
			addChild(glowHolder);
			glowHolder.ScaleX = glowHolder.ScaleY = 1.5f;
			glowHolder.Alpha = 0;
			// The glow starts invisible at 1.5 scale and fades to full over 0.1 seconds. When that
			// finishes, the same tween is reused to fade it out.
			glowAlphaTween.Init((a) => glowHolder.Alpha = a, SimpleTween.QuadEaseIn, glowHolder.Alpha, 1, 0.1f);
			glowAlphaTween.OnFinish = () => FlashFade();
		}

		public void FlashFade()
		{
			glowAlphaTween.Init((a) => glowHolder.Alpha = a, SimpleTween.QuadEaseIn, glowHolder.Alpha, 0, 0.1f);
			glowAlphaTween.OnFinish = () => FlashDone();
		}

		public void FlashDone()
		{
			// Detaching the holder ends the flash; ShowFlash adds it again on the next call.
			removeChild(glowHolder);
		}

	}
}
