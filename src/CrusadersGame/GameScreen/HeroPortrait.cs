/*
 * Shows a hero's portrait sized to a requested width and height, with the hero's portrait-flagged
 * effect overlays on top. If the hero has a dedicated portrait graphic it is loaded directly.
 * Otherwise a portrait cached by name is reused, or one is made by loading the hero's full graphic
 * into a hidden drawable and rendering its first walk frame into a texture. Each time
 * portraitDrawable finishes loading, it is centred in the requested rectangle and OnLoaded fires.
 * Init subscribes to the hero's graphic and overlay events, and RemoveHero (also reached through
 * Hide) undoes them.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen
{
	public class HeroPortrait : Drawable
	{
		private int requestedWidth;
		private int requestedHeight;
		private Hero hero;

		public System.Action<HeroPortrait> OnMouseDown;
		public System.Action<HeroPortrait> OnMouseClick;
		public System.Action<HeroPortrait> OnLoaded;
		/// <summary>
		/// Holds the visible portrait; kept at child index 0 so overlays draw above it.
		/// </summary>
		Drawable portraitDrawable = new Drawable();
		/// <summary>
		/// Never added as a lasting child: it only hosts the full hero graphic while a portrait
		/// texture is rendered from it.
		/// </summary>
		Drawable heroDrawable = new Drawable();

		Dictionary<GraphicDef, Drawable> overlayGraphics = new Dictionary<GraphicDef, Drawable>();

		public HeroPortrait()
		{
			SetGameObjectName("Hero Portrait");

			Events.MouseDown += MouseDown;
			Events.MouseClick += MouseClick;
			// The portrait is built only once the hero graphic has loaded; GenerateNewPortrait
			// ignores the call if the hero has since changed.
			heroDrawable.OnGraphicLoaded += (d)=>
				{
					GenerateNewPortrait(hero);
				};
			portraitDrawable.OnGraphicLoaded += CenterLoadedGraphic;

			MouseChildren = false;
		}

		private void MouseClick(Drawable e)
		{
			if (OnMouseClick != null)
			{
				OnMouseClick(this);
			}
		}

		private void MouseDown(Drawable e)
		{
			if (OnMouseDown != null)
			{
				OnMouseDown(this);
			}
		}

		public Drawable PortraitDrawable
		{
			get { return portraitDrawable; }
		}

		public int RequestedWidth
		{
			get { return requestedWidth; }
		}

		public int RequestedHeight
		{
			get { return requestedHeight; }
		}

		public Hero Hero
		{
			get { return hero; }
		}

		public void Init(Hero hero, int width, int height)
		{
			// Calling again with the same hero returns early, even with a different width or
			// height, so the size stays as first given.
			if (this.hero == hero)
			{
				return;
			}
			RemoveHero();

			this.hero = hero;
			this.requestedWidth = width;
			this.requestedHeight = height;
			// The mouse area covers the full requested size, whatever the size of the loaded
			// graphic.
			this.AdditionalMouseRect = new Rect(0, 0, width, height);

			SetHeroGraphic();
			this.hero.OnHeroGraphicChanged += SetHeroGraphic;
			this.hero.OnHeroPortraitGraphicChanged += SetHeroGraphic;
			this.hero.OnAddEffectOverlay += AddEffectOverlay;
			this.hero.OnRemoveEffectOverlay += RemoveEffectOverlay;

			foreach (var o in this.hero.OverlayGraphics)
			{
				AddEffectOverlay(o);
			}

			addChildAt(portraitDrawable, 0);
		}

		private void SetHeroGraphic()
		{
			if (hero.HeroPortraitGraphic > 0)
			{
				portraitDrawable.LoadFromGraphicID(hero.HeroPortraitGraphic);
			}
			else
			{
				var generatedPortraitName = GetGraphicName();
				var graphic = GraphicFactory.Instance.GetGraphicDefByName(generatedPortraitName);
				// A def that is already loading or loaded under the generated name is reused, so
				// the render step runs only when nothing has been cached yet.
				if (graphic.LoadStatus != GraphicDef.LoadState.None)
				{
					portraitDrawable.SetGraphicDef(graphic);
				}
				else
				{
					heroDrawable.LoadFromGraphicID(hero.HeroGraphic);
				}
			}
		}

		public void Hide()
		{
			RemoveHero();
		}

		void RemoveHero()
		{
			if (hero != null)
			{
				this.hero.OnHeroGraphicChanged -= SetHeroGraphic;
				this.hero.OnHeroPortraitGraphicChanged -= SetHeroGraphic;
				this.hero.OnAddEffectOverlay -= AddEffectOverlay;
				this.hero.OnRemoveEffectOverlay -= RemoveEffectOverlay;
			}
			foreach (var o in overlayGraphics.Values)
			{
				removeChild(o);
			}
			overlayGraphics.Clear();

			hero = null;
		}

		Drawable AddEffectOverlay(Hero.OverlayGraphic overlay)
		{
			// Only overlays flagged for the portrait are shown. Each is placed near the bottom
			// edge at 30% of the width, scaled by 1.5 and kept out of mouse handling.
			if ((overlay.ShowFlags & Hero.OverlayShowFlags.Portrait) > 0 && overlay.Def != null)
			{
				var newOverlay = new Drawable(overlay.Def);
				newOverlay.gotoAndPlay(0, Drawable.PlayMode.Forwards);
				newOverlay.X = requestedWidth * 0.3f;
				newOverlay.Y = requestedHeight - 5;
				newOverlay.ScaleX = 1.5f;
				newOverlay.ScaleY = 1.5f;
				newOverlay.MouseEnabled = false;
				newOverlay.MouseChildren = false;

				addChild(newOverlay);
				overlayGraphics[overlay.Def] = newOverlay;
			}
			return null;
		}

		Drawable RemoveEffectOverlay(Hero.OverlayGraphic overlay)
		{
			if (overlay.Def == null)
			{
				return null;
			}
			// Removal relies on the same flag check, so only overlays added by AddEffectOverlay
			// are found.
			if ((overlay.ShowFlags & Hero.OverlayShowFlags.Portrait) > 0 && overlayGraphics.ContainsKey(overlay.Def))
			{
				var graphic = overlayGraphics[overlay.Def];
				removeChild(graphic);
				overlayGraphics.Remove(overlay.Def);
			}

			return null;
		}

		void CenterLoadedGraphic(Drawable graphic)
		{
			var bounds = graphic.GetBounds();
			graphic.X = 0;
			graphic.Y = 0;

			// Bounds are read before X and Y are reset. For example, width 64, bounds width 40 and
			// bounds x -5 give X = (64-40)/2 - (-5) = 17.
			graphic.X = ((float) requestedWidth - bounds.width) / 2.0f - bounds.x;
			graphic.Y = ((float)requestedHeight - bounds.height) / 2.0f - bounds.y;

			if (OnLoaded != null)
			{
				OnLoaded(this);
			}
		}

		public string GetGraphicName()
		{
			// For example, hero graphic 7 at 64x64 gives "GeneratedPortrait7_64_64".
			// SetHeroGraphic looks the cache up by this name.
			return "GeneratedPortrait" + hero.HeroGraphic + "_" + requestedWidth + "_" + requestedHeight;
		}

		public void GenerateNewPortrait(Hero requestedHero)
		{
			if (requestedHero != hero)
			{
				return;
			}
			// Only this layer is rendered into the texture, so no other drawables appear in the
			// portrait.
			heroDrawable.Layer = OrthoCamera.RenderToTextureLayer;
			Drawable.Root.addChild(heroDrawable);

			heroDrawable.SetSequence(hero.Def.AnimationFrames.Walk, 0);
			heroDrawable.gotoAndStop(0);
			heroDrawable.MatchToSprite();
			var bounds = heroDrawable.GetBounds();

			// Shifts the frame so that its bounds start at the texture origin.
			heroDrawable.X = -bounds.xMin;
			heroDrawable.Y = -bounds.yMin;
			// Sorting and transforms are updated before rendering so the new position is applied.
			Drawable.Root.SortUpdate(Drawable.MaxOrderRange);
			Drawable.Root.UpdateTransformsForCache();

			var texture = GameSettings.Default2DCamera.RenderToTexture(1 << (OrthoCamera.RenderToTextureLayer), 128, 128);

			int textureIndex = GraphicFactory.Instance.AddTextureToCache(texture, string.Empty, 1.0f, true);


			// Centres the requested width on the frame. With width 64 and bounds width 40, x =
			// -12, and uv x = -12/128.
			var crop = new Rect((float) Math.Truncate(-(requestedWidth - bounds.width)/2.0), 0, requestedWidth, requestedHeight);
			var uvCrop = new Rect(0, 0, 0, 0);
			uvCrop.x = crop.x/texture.width;
			uvCrop.y = crop.y/texture.height;
			uvCrop.width = crop.width/texture.width;
			uvCrop.height = crop.height/texture.height;
			if (UnityGameEngine.Utilities.Utils.ShouldFlipTextureYCoords)
			{
				uvCrop.y = 1 - uvCrop.y;
				// With a flipped Y axis, crop.y becomes 128 - height, for example 64 at a height
				// of 64.
				crop.y = texture.height - crop.y - 1 - crop.height + 1;
			}

			var ofs = new Vector2((float) Math.Truncate(-(requestedWidth - bounds.width)/2.0), 0);

			var frame = new SpriteSequenceDef();
			frame.AddFrame(ofs, uvCrop, crop, textureIndex, 1.0f);
			var frameArray = new List<SpriteSequenceDef>();
			frameArray.Add(frame);

			var portraitDef = new GraphicDef();
			portraitDef.Loaded(frameArray);

			heroDrawable.RemoveFromParent();
			portraitDef.Name = GetGraphicName();
			GraphicFactory.Instance.AddGraphicDef(portraitDef);
			portraitDrawable.LoadFromGraphicName(GetGraphicName());
		}
	}
}
