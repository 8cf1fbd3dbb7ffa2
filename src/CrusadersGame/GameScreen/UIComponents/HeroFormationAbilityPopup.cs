/*
 * Draws a popup for one effect acting on a target hero. The left column has a top panel with the
 * effect owner's portrait or an effect graphic, and a bottom panel with the target's portrait. The
 * right panel holds the effect name, a "From" owner line and the description. Init subscribes to
 * the effect's description updates so the text is re-fitted when it changes; the subscription is
 * dropped when Init switches effects or when FadeOut finishes. The space for the description comes
 * from sizes set in Layout, so text fitted before the first Layout uses the earlier sizes.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

using CrusadersGame.Defs;


namespace CrusadersGame.GameScreen.UIComponents
{
	public class HeroFormationAbilityPopup : Drawable
	{
		UIController parentUIController;
		CrusadersGame.Effects.Effect effect;
		Hero hero;
		Hero target;

		private Drawable topLeftBackground = new Drawable("FormationAbilityLeftTop");
		/// <summary>
		/// A second copy of the top-left art serves as the mask for the first; Layout gives it the
		/// same size and position.
		/// </summary>
		private Drawable topLeftBackgroundMask = new Drawable("FormationAbilityLeftTop");
		private UniformScaledGraphic topLeftIconGraphic = new UniformScaledGraphic();
		private Drawable bottomLeftBackground = new Drawable("FormationAbilityLeftBottom");
		private Drawable rightBackground  = new Drawable("FormationAbilityRight");

		private Drawable nameText = new Drawable();
		private Drawable ownerText = new Drawable();
		private Drawable descText = new Drawable();
		
		private Drawable topHeroContainer = new Drawable();
		private Drawable bottomHeroContainer = new Drawable();

		private Drawable bottomLeftBorderFlair = new Drawable("BorderFlair_2");
		private Drawable bottomRightBorderFlair = new Drawable("BorderFlair_2");

		private SimpleTween fadeTween = new SimpleTween();


		public HeroFormationAbilityPopup(UIController parentUIController)
		{
			this.parentUIController = parentUIController;


			topLeftBackground.NineRect = Drawable.DefaultNineRect;
			topLeftBackgroundMask.NineRect = Drawable.DefaultNineRect;
			bottomLeftBackground.NineRect = Drawable.DefaultNineRect;
		
			//missing from asset
			rightBackground.NineRect = new Rect(0.475f, 0.25f, 0.525f, 0.35f);

			descText.Tint = new Color(1.0f, 0.80784314f, 0);
			ownerText.Tint = new Color(0.84705883f, 0.84705883f, 0.84705883f);
			
			// Mirrors the right flair horizontally, which is why Layout places it from the right
			// edge outward.
			bottomRightBorderFlair.ScaleX *= -1;

			topHeroContainer.OnGraphicLoaded += OnTopHeroGraphicLoaded;
			bottomHeroContainer.OnGraphicLoaded += OnBottomHeroGraphicLoaded;

			topLeftBackground.addChild(topLeftIconGraphic);
			topLeftBackgroundMask.SetMask(17);
			// The top-left panel and its icon child are clipped to the mask copy's shape.
			topLeftBackground.SetMaskedBy(topLeftBackgroundMask);

			addChild(topLeftBackgroundMask);
			addChild(topLeftBackground);
			addChild(bottomLeftBackground);
			addChild(rightBackground);

			addChild(topHeroContainer);	
			addChild(bottomHeroContainer);	

			addChild(nameText);
			addChild(ownerText);
			addChild(descText);

			addChild(bottomLeftBorderFlair);
			addChild(bottomRightBorderFlair);
		}

		/// <summary>
		/// Scale is reset to 1 before Width is read, so the ratio uses the unscaled portrait width.
		/// Example: a 100-wide panel and a 196-wide portrait give 98 / 196 = 0.5.
		/// </summary>
		private void OnTopHeroGraphicLoaded(Drawable obj)
		{
			topHeroContainer.ScaleY = topHeroContainer.ScaleX = 1;
			topHeroContainer.ScaleY = topHeroContainer.ScaleX = (topLeftBackground.Width - 2) / topHeroContainer.Width;
		}

		private void OnBottomHeroGraphicLoaded(Drawable obj)
		{
			bottomHeroContainer.ScaleY = bottomHeroContainer.ScaleX = 1;
			bottomHeroContainer.ScaleY = bottomHeroContainer.ScaleX = (bottomLeftBackground.Width - 2) / bottomHeroContainer.Width;
		}

		/// <summary>
		/// Unsubscribes from the previous effect first, so an old effect can no longer rewrite this
		/// popup's text. The target is used without a null check below; the owner may be null.
		/// </summary>
		public void Init(CrusadersGame.Effects.Effect effect, Hero target)
		{
			if(this.effect != null)
				this.effect.OnDescriptionUpdated -= DescriptionUpdated;
			
			this.effect = effect;
			this.target = target;

			hero = effect.Owner;
			
			effect.OnDescriptionUpdated += DescriptionUpdated;
			
			nameText.SetText(effect.Name, "Tiamat18", "center");

			string ownerName = effect.OwnerName;

			// A simple source's own name takes the place of the effect's OwnerName.
			if(effect.Source is CrusadersGame.Effects.SimpleEffectSource)
				ownerName = ((CrusadersGame.Effects.SimpleEffectSource)effect.Source).Name;

			ownerText.SetText("From " + ownerName, "Tiamat14", "center");
			
			DescriptionUpdated();

			// The top panel has three cases. When graphic_as_portrait is true, the effect graphic
			// is shown and no portrait. When there is an owner hero, the owner's portrait is shown
			// and the icon cleared. Otherwise the effect graphic is shown, or nothing when its ID
			// is 0.
			if(effect.Def.Properties.ContainsKey("graphic_as_portrait") && SafeRead.Bool(effect.Def.Properties, "graphic_as_portrait"))
			{
				topHeroContainer.ClearSprite();
				topLeftIconGraphic.SetGraphicByID(effect.Def.GraphicId);
			}
			else if(hero != null)
			{
				topHeroContainer.LoadFromGraphicID(hero.Def.PortraitGraphic, -1, -1);
				topLeftIconGraphic.Clear();
			}
			else
			{
				topHeroContainer.ClearSprite();

				if(effect.Def.GraphicId == 0)
					topLeftIconGraphic.Clear();
				else
					topLeftIconGraphic.SetGraphicByID(effect.Def.GraphicId);
			}

			bottomHeroContainer.LoadFromGraphicID(target.Def.PortraitGraphic, -1, -1);
		}

		/// <summary>
		/// Fits the description between descText's top and 6 pixels above the panel bottom, trying
		/// fonts from 14 down to 9; the effect argument is ignored. When a smaller font was needed
		/// and the text has line breaks, blank lines are removed and the text is fitted again to
		/// win back space.
		/// </summary>
		private void DescriptionUpdated(CrusadersGame.Effects.Effect e)
		{
			float descHeight = rightBackground.Height - descText.Y - 6;
			string[] fonts = new string[]{ "Tiamat14", "Tiamat13", "Tiamat12", "Tiamat11", "Tiamat10", "Tiamat9" };

			string desc = effect.GetActiveDescriptionForHero(target);
			
			descText.SetText(desc, descHeight, fonts, "center");

			if(descText.GetFont() != "Tiamat14" && desc.Contains('\n'))
				descText.SetText(string.Join("\n", Utils.GetLines(desc).Where(l => l != string.Empty).ToArray()), descHeight, fonts, "center");
		}

		/// <summary>
		/// Parameterless form used by Init for the first fit.
		/// </summary>
		private void DescriptionUpdated()
		{
			DescriptionUpdated(null);
		}

		/// <summary>
		/// Stopping the tween and clearing OnFinish keeps an interrupted fade-out from
		/// unsubscribing or calling back. The tween starts from the current Alpha, so a reversed
		/// fade continues from where it was.
		/// </summary>
		public void FadeIn()
		{
			fadeTween.Stop();
			fadeTween.OnFinish = null;
			
			fadeTween.Init(FadeUpdate, SimpleTween.EaseLinear, Alpha, 1.0f, .5f);
		}
		
		private void FadeUpdate(float cVal)
		{
			Alpha = cVal;
		}
		
		/// <summary>
		/// The unsubscribe and callback run only when the fade reaches 0. A later FadeIn cancels
		/// both, and the callback must not be null.
		/// </summary>
		public void FadeOut(Action fadeoutComplete)
		{
			fadeTween.Stop();
			
			fadeTween.OnFinish = () => {
				if(effect != null)
					effect.OnDescriptionUpdated -= DescriptionUpdated;
				
				fadeoutComplete();
			};
			
			fadeTween.Init(FadeUpdate, SimpleTween.EaseLinear, Alpha, 0.0f, .5f);
		}

		/// <summary>
		/// The left column's width follows its height. Example at height 200: the top panel is 99
		/// high and 1.0625·97 + 1 ≈ 104 wide, the bottom panel starts at 99 and is 101 high, and
		/// the right panel starts at x 104.
		/// </summary>
		public void Layout(int width, int height)
		{
			topLeftBackground.Height = (height/2) - 1;
			topLeftBackground.Width = 1.0625f * (topLeftBackground.Height - 2) + 1;

			bottomLeftBackground.Y = topLeftBackground.Height;
			bottomLeftBackground.Width = topLeftBackground.Width;
			bottomLeftBackground.Height = height - topLeftBackground.Height;

			topHeroContainer.X = 2;
			topHeroContainer.Y = 2;

			bottomHeroContainer.X = 2;
			bottomHeroContainer.Y = bottomLeftBackground.Y;

			rightBackground.X = topLeftBackground.Width;
			rightBackground.Width = width - topLeftBackground.Width;
			rightBackground.Height = height;

			int padding = 10;

			nameText.TextAreaWidth = width - rightBackground.X;
			ownerText.TextAreaWidth = width - rightBackground.X;

			// Name and owner lines are centred across the whole right panel; the description is
			// inset 10 pixels on each side.
			descText.TextAreaWidth = width - (padding * 2) - rightBackground.X;

			nameText.X = rightBackground.X;
			nameText.Y = 6;

			ownerText.X = rightBackground.X;
			// Fixed 25-pixel rows put the name at y 6, the owner at 31 and the description at 56,
			// which also sets the description's available height.
			ownerText.Y = nameText.Y + 25;

			descText.X = rightBackground.X + padding;
			descText.Y = ownerText.Y + 25;

			// Both flairs stick out past the popup's left and right edges, 33 pixels above its
			// bottom.
			bottomLeftBorderFlair.X = -9;
			bottomLeftBorderFlair.Y = height - 33;

			bottomRightBorderFlair.X = width + 7;
			bottomRightBorderFlair.Y = bottomLeftBorderFlair.Y;


			topLeftBackgroundMask.Width = topLeftBackground.Width;
			topLeftBackgroundMask.Height = topLeftBackground.Height;
			topLeftBackgroundMask.X = topLeftBackground.X;
			topLeftBackgroundMask.Y = topLeftBackground.Y;

			// The icon is offset (-1, 1) and sized 4 pixels wider and 2 shorter than the panel,
			// then clipped by the mask.
			topLeftIconGraphic.X = -1;
			topLeftIconGraphic.Y = 1;
			topLeftIconGraphic.SetSize((int)Math.Round(topLeftBackground.Width + 4), (int)Math.Round(topLeftBackground.Height - 2), 2, false);
		}

	}
}
