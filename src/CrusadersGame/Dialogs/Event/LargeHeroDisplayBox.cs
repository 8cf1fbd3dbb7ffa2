/*
 * Draws a fixed 230 × 335 card for one hero: name, race and class, and alignment stacked at one
 * end, a large animated hero graphic, and a base-health bar at the other end, all over a green
 * gradient that fades out. The constructor sizes and adds every part once. Init then fills the
 * texts and graphic from a HeroDef and positions everything.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Event
{
	public class LargeHeroDisplayBox : Drawable
	{
		public static readonly int FixedWidth = 230;
		public static readonly int FixedHeight = 335;
		private const int bar_shrink = 6;
		private const int grad_shrink = 8;

		private HeroDef heroDef;

		private Drawable background = new Drawable("LargeHeroDisplay_Container");
		private Drawable gradient = new Drawable();
		private Drawable fillBar = new Drawable("LargeHeroDisplay_FillBar");
		private Drawable heroGraphic = new Drawable();
		private DropShadowText nameText = new DropShadowText(1.0f, Color.red, Color.black);
		private DropShadowText classText = new DropShadowText();
		private DropShadowText alignmentText = new DropShadowText();
		private DropShadowText healthText = new DropShadowText(1.5f, Color.white, UIConstants.ButtonColors.RedShadow);

		readonly Color gradColorFull = new Color(145.0f / 255.0f, 198.0f / 255.0f, 50.0f / 255.0f, 0.30f);
		readonly Color gradColorClear = new Color(145.0f / 255.0f, 198.0f / 255.0f, 50.0f / 255.0f, 0.0f);

		public LargeHeroDisplayBox()
		{
			background.NineRect = new Rect(0.4f, 0.3f, 0.6f, 0.4f);
			fillBar.NineRect = Drawable.DefaultNineRect;

			// always set sprite sizes because sprites are reused
			background.Width = FixedWidth;
			background.Height = FixedHeight;
			fillBar.Width = FixedWidth - bar_shrink;
			// The gradient box is 222 × 304 (230 − 8 by 335 − 8 − 23) and runs from 30% alpha to
			// zero alpha of the same green.
			gradient.GetSprite().SetAsBox(FixedWidth - grad_shrink, FixedHeight - grad_shrink - 23, gradColorFull, gradColorClear);

			nameText.TextAreaWidth = FixedWidth;
			classText.TextAreaWidth = FixedWidth;
			alignmentText.TextAreaWidth = FixedWidth;
			healthText.TextAreaWidth = FixedWidth;


			addChild(background);
			addChild(gradient);
			addChild(fillBar);
			addChild(healthText);
			addChild(heroGraphic);
			addChild(nameText);
			addChild(classText);
			addChild(alignmentText);
		}

		/// <summary>
		/// Init dereferences heroDef and its CharacterDetails, so neither may be null.
		/// </summary>
		public void Init(HeroDef heroDef)
		{
			this.heroDef = heroDef;

			nameText.SetText(heroDef.Name, "Tiamat22", "center", 1.0f);
			classText.SetText(heroDef.CharacterDetails.Race + " " + heroDef.CharacterDetails.Class, "Tiamat18", "center", 1.0f);
			alignmentText.SetText(heroDef.CharacterDetails.Alignment, "Tiamat16", "center", 1.0f);

			healthText.SetText(Utils.FormatBigNumber(heroDef.BaseHealth) + " HP", "Tiamat14", "center", 1.0f);

			heroGraphic.ScaleY = heroGraphic.ScaleX = 1.5f;
			heroGraphic.LoadFromGraphicID(heroDef.GraphicLarge);
			heroGraphic.SetSequence(0, 0, false);
			heroGraphic.gotoAndPlay(0);

			Layout();
		}

		private void Layout()
		{
			// Half of grad_shrink on each side centres the 8-narrower gradient, giving an offset
			// of 4.
			gradient.X = (grad_shrink / 2.0f);
			gradient.Y = (grad_shrink / 2.0f);

			nameText.Y = 9.0f;
			// Each text line starts 1 past the previous line's height, so a taller line pushes the
			// rest along.
			classText.Y = nameText.Y + nameText.TextHeight + 1;
			alignmentText.Y = classText.Y + classText.TextHeight + 1;

			fillBar.X = 3;
			// The fill bar sits 3 in from the left, which centres it within the 6 removed by
			// bar_shrink, and 4 from the far edge. The health text is centred on the bar.
			fillBar.Y = FixedHeight - fillBar.Height - 3 - 1;
			healthText.Y = fillBar.Y + ( fillBar.Height - healthText.TextHeight ) / 2.0f;

			// The 1.5× hero graphic is anchored at 230 / 2 − 4 = 111 across and 18 before the fill
			// bar's top.
			heroGraphic.X = FixedWidth / 2 - 4;
			heroGraphic.Y = fillBar.Y - 18;
		}
	}
}
