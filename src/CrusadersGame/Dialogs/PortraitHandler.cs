/*
 * Keeps a portrait clip in step with one hero at a time: it shows the hero's portrait graphic,
 * greys it out, and stacks effect overlay clips on top. Init unhooks any previous hero and
 * subscribes to the new hero's graphic-changed, add-overlay and remove-overlay events, so later
 * changes arrive without polling. Overlay clips come from a pool shared by every handler and go
 * back to it when removed. The caller supplies the clips and two callbacks, one that positions
 * each overlay and one that applies the portrait graphic.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.GameScreen;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
    public class PortraitHandler
    {
        /// <summary>
        /// Static, so clips returned by one handler can be reused by any other.
        /// </summary>
        private static ObjectPool<Drawable> overlayPool = new ObjectPool<Drawable>();
		/// <summary>
		/// Only pooled clips currently attached to the holder; greyscale overlays never appear
		/// here.
		/// </summary>
		List<Drawable> overlays = new List<Drawable>();

		Drawable portraitClip;
		Drawable holder;
		Action<Drawable> positionOverlay;
		Action<Hero, GraphicDef> setHeroGraphic;

		Hero hero;

        public PortraitHandler(Drawable portraitClip, Drawable holder, Action<Drawable> positionOverlay, Action<Hero, GraphicDef> setHeroGraphic)
        {
			this.portraitClip = portraitClip;
			this.holder = holder;
			this.positionOverlay = positionOverlay;
			this.setHeroGraphic = setHeroGraphic;
		}

        public void Init(Hero hero)
        {
			// Re-initialising with the same hero does nothing, which avoids subscribing the same
			// handlers twice.
			if (hero == this.hero)
                return;

			// Keeps the current sprite (removeHeroGraphic is false), so the old portrait stays
			// visible until SetHeroGraphic replaces it.
			ClearHero();
			this.hero = hero;
			// Reset before existing overlays are replayed, because a greyscale overlay among them
			// will set it again.
			portraitClip.Greyscale = false;
			if (hero != null)
			{
				SetHeroGraphic();
				hero.OnHeroGraphicChanged += SetHeroGraphic;
				hero.OnAddEffectOverlay += AddOverlay;
				hero.OnRemoveEffectOverlay += RemoveOverlay;
				foreach (var overlay in this.hero.OverlayGraphics)
					AddOverlay(overlay);
			}
		}

		public void ClearHero(bool removeHeroGraphic = false)
        {
			foreach (var overlay in overlays)
				RemoveOverlay(overlay);
			overlays.Clear();

			if (hero != null)
			{
				hero.OnHeroGraphicChanged -= SetHeroGraphic;
				hero.OnAddEffectOverlay -= AddOverlay;
				hero.OnRemoveEffectOverlay -= RemoveOverlay;
				hero = null;
			}

			if (removeHeroGraphic)
				portraitClip.ClearSprite();
        }

        private Drawable AddOverlay(Hero.OverlayGraphic overlay)
        {
			// Only overlays flagged Portrait are shown. A greyscale overlay sets the flag and
			// gets no clip.
			if ((overlay.ShowFlags & Hero.OverlayShowFlags.Portrait) > 0)
			{
				if (overlay.GreyscalePortrait)
				{
					portraitClip.Greyscale = true;
					return null;
				}
				if (overlay.Def != null)
				{
					var clip = overlayPool.GetNextObject();
					clip.SetGraphicDef(overlay.Def);
					positionOverlay(clip);
					clip.MouseEnabled = false;
					clip.MouseChildren = false;
					holder.addChild(clip);
					overlays.Add(clip);
					return clip;
				}
			}
			return null;
		}

        public void SetHeroGraphic()
        {
			if (hero != null)
				setHeroGraphic(hero, hero.HeroPortraitGraphic != hero.Def.PortraitGraphic ? GraphicFactory.Instance.GetGraphicDefByID(hero.HeroPortraitGraphic) : null);
        }

        private Drawable RemoveOverlay(Hero.OverlayGraphic overlay)
        {
			// Greyscale removal ignores the Portrait flag, so greyscale is cleared whenever such
			// an overlay leaves.
			if (overlay.GreyscalePortrait)
			{
				portraitClip.Greyscale = false;
				return null;
			}
			if (overlay.Def != null)
			{
				// Matches on graphic and removes only the first hit; returning right after the
				// Remove keeps the foreach from running on over the changed list.
				foreach (var clip in overlays)
				{
					if (clip.Graphic == overlay.Def)
					{
						RemoveOverlay(clip);
						overlays.Remove(clip);
						return clip;
					}
				}
			}
			return null;
		}

        private void RemoveOverlay(Drawable overlayClip)
        {
			overlayClip.RemoveFromParent();
			overlayClip.ClearSprite();
			overlayPool.ReturnObject(overlayClip);
		}
        
        public void Layout(Action<Drawable> localPositionOverlay = null)
        {
			// Without an override, every overlay is repositioned with the callback given at
			// construction.
			if (localPositionOverlay == null)
				localPositionOverlay = positionOverlay;
			foreach (var overlay in overlays)
				localPositionOverlay(overlay);
		}
    }
}
