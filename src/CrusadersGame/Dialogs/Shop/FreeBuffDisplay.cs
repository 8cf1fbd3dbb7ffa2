/*
 * Builds a fixed 190×265 card that describes one buff: its name at the top, an icon box centred in
 * the space below the name, and a description, a duration and a note stacked upward from the
 * bottom edge. The constructor sizes the frames, sets text tints and wrap widths, and adds the
 * children. Init fills the texts, icon and rarity frame from a BuffDef and then calls Layout.
 * Layout must run after the texts are set because it uses their heights. FreeBuffNotification
 * keeps one instance and shows it as its hover card.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameScreen.Loot;
using CrusadersGame.GameUtils;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityGameEngine;

namespace CrusadersGame.Dialogs.Shop
{
	public class FreeBuffDisplay : Drawable
	{
		/// <summary>
		/// Card size in pixels. The background, the gradient, the text wrap widths and every
		/// position in Layout are derived from these two values.
		/// </summary>
		public readonly int FixedWidth = 190;

		public readonly int FixedHeight = 265;

		private Drawable background = new Drawable("BGStandard");

		private Drawable rarityOutline = new Drawable("CardFront_Border");

		private Drawable iconBox = new Drawable("UI_Inventory_ItemBox");

		private UniformScaledGraphic icon = new UniformScaledGraphic(64, 64);

		private GenericDialogBackground.FlairContainer flair = new GenericDialogBackground.FlairContainer();

		private Drawable gradient = new Drawable();

		private Drawable iconGlow = new Drawable("RadialGlow");

		private Drawable nameText = new Drawable();

		private Drawable descText = new Drawable();

		private Drawable durationText = new Drawable();

		private Drawable noteText = new Drawable();

		public static readonly Color descColor = new Color(1f, 0.847f, 0f);

		public static readonly Color noteColor = new Color(0.8f, 0.8f, 0.8f);

		public FreeBuffDisplay()
		{
			background.NineRect = Drawable.DefaultNineRect;
			rarityOutline.NineRect = Drawable.DefaultNineRect;
			iconBox.NineRect = Drawable.DefaultNineRect;
			background.Width = FixedWidth;
			background.Height = FixedHeight;
			// The outline reaches 7 px past the card on every side, so it is 204×279 at (-7,-7)
			// and frames the background.
			float outlineMargin = 7f;
			rarityOutline.Width = FixedWidth + 2f * outlineMargin;
			rarityOutline.Height = FixedHeight + 2f * outlineMargin;
			rarityOutline.X = -outlineMargin;
			rarityOutline.Y = -outlineMargin;
			flair.Init();
			this.iconBox.Width = 71f;
			this.iconBox.Height = 72f;
			// Gradient box of 182×240 between two shades of the same dark red, one at alpha 0.35
			// and one fully transparent. Layout centres it horizontally and puts its bottom 5 px
			// above the card's bottom.
			this.gradient.GetSprite().SetAsBox(this.FixedWidth - 8, this.FixedHeight - 25, new Color(0.3f, 0f, 0f, 0.35f), new Color(0.3f, 0f, 0f, 0f));
			// Scales the glow so its width becomes the icon box width plus 75, which is 146 px,
			// whatever the size of the source graphic.
			this.iconGlow.ScaleX = this.iconGlow.ScaleY = (this.iconBox.Width + 75f) / this.iconGlow.Width;
			this.addChild(this.rarityOutline);
			this.addChild(this.background);
			this.addChild(this.gradient);
			this.addChild(this.iconBox);
			this.addChild(this.icon);
			this.addChild(this.nameText);
			this.addChild(this.descText);
			this.addChild(this.durationText);
			this.addChild(this.noteText);
			this.descText.Tint = FreeBuffDisplay.descColor;
			this.noteText.Tint = FreeBuffDisplay.noteColor;
			// Name, description and duration wrap at 152 px (80% of 190). The note gets 171 px
			// (90%).
			this.nameText.TextAreaWidth = FixedWidth * 0.8f;
			this.descText.TextAreaWidth = this.nameText.TextAreaWidth;
			this.durationText.TextAreaWidth = this.nameText.TextAreaWidth;
			this.noteText.TextAreaWidth = FixedWidth * 0.9f;
		}

		public void Init(BuffDef buff)
		{
			// Combines the localized "lasts" text with the buff duration, which Utils.FormatTime2
			// formats at minute resolution.
			string durationLabel = CrusadersGameDataSet.Instance.GetTextDefineByKey("lasts") + " " + Utils.FormatTime2(buff.Duration, Utils.TimeResolution.Minutes, false, new int?(1));
			this.nameText.SetText(buff.Name, "Tiamat18", "center", 0.85f);
			this.descText.SetText(buff.GetEffectDescription(null), "Verdana10", "center", 0.85f);
			this.durationText.SetText(durationLabel, "Verdana10", "center", 0.85f);
			this.noteText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("free_buff_applies_automatically"), "Verdana9", "center", 0.85f);
			this.icon.SetGraphicByID(buff.Graphic, 1);
			// Maps rarity 1 to outline frame 0 and rarity 3 to frame 2. A rarity below 1 would
			// give a negative frame, so it is clamped to 0.
			int rarityFrame = (int)(buff.RarityValue - 1);
			if (rarityFrame < 0)
			{
				rarityFrame = 0;
			}
			this.rarityOutline.SetSequence(rarityFrame, 0, false);
			this.iconGlow.Tint = UIConstants.RarityColors.GetRarityColor(buff.RarityValue);
			// Layout must follow the SetText calls because its positions use the new TextHeight
			// values.
			this.Layout();
		}

		public void Layout()
		{
			// Fills the card from both ends. The name sits 17 px from the top. The note, duration
			// and description stack upward from the bottom, 12 px apart. The icon is centred in
			// whatever height is left between the name and the description.
			float gap = 12f;
			this.flair.SetPositions(this.background);
			this.gradient.X = (this.FixedWidth - this.gradient.Width) / 2f;
			this.gradient.Y = this.FixedHeight - this.gradient.Height - 5f;
			this.nameText.X = (this.FixedWidth - this.nameText.TextAreaWidth) / 2f;
			this.nameText.Y = gap + 5f;
			this.noteText.X = (this.FixedWidth - this.noteText.TextAreaWidth) / 2f;
			// Puts the note's bottom 17 px above the card's bottom. For example, a 15 px note
			// gives Y = 265 - 15 - 12 - 5 = 233.
			this.noteText.Y = this.FixedHeight - this.noteText.TextHeight - gap - 5f;
			this.durationText.X = (this.FixedWidth - this.durationText.TextAreaWidth) / 2f;
			this.durationText.Y = this.noteText.Y - this.durationText.TextHeight - gap;
			this.descText.X = (this.FixedWidth - this.descText.TextAreaWidth) / 2f;
			this.descText.Y = this.durationText.Y - this.descText.TextHeight - gap;
			// Height between the bottom of the name and the top of the description. For example,
			// the name at 17 with height 20 and the description at 150 gives 113, so the 72 px box
			// lands at 37 + (113 - 72) / 2 = 57.5.
			float iconSpace = this.descText.Y - this.nameText.Y - this.nameText.TextHeight;
			this.iconBox.X = (this.FixedWidth - this.iconBox.Width) / 2f;
			this.iconBox.Y = this.nameText.Y + this.nameText.TextHeight + (iconSpace - this.iconBox.Height) / 2f;
			// The 3 px inset seats the 64 px icon inside the 71×72 box.
			this.icon.X = this.iconBox.X + 3f;
			this.icon.Y = this.iconBox.Y + 3f;
			// The glow is given the box's centre point rather than its top-left corner.
			this.iconGlow.X = this.iconBox.X + this.iconBox.Width / 2f;
			this.iconGlow.Y = this.iconBox.Y + this.iconBox.Height / 2f;
		}
	}
}
