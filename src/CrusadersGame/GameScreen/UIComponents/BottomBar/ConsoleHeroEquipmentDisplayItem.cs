/*
 * One console equipment slot: a background, an optional item graphic, and a frame whose graphic
 * follows the loot's rarity. The constructor replaces the base box with consoleBox, so base
 * members reading box see the new frame. Init shows an empty frame for null loot; otherwise it
 * re-adds the graphic and frame so the frame comes last in child order. Layout sizes the frame
 * from the scale and insets the background and graphic inside it.
 */
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar {
	public class ConsoleHeroEquipmentDisplayItem : HeroEquipmentCompactDisplayItem {
		const int boxWidth = 38;
		const int boxHeight = 38;

		const int boxBackgroundWidth = 26;
		const int boxBackgroundHeight = 26;

		public int BoxWidth {
			get {
				// Reads the current frame, which after construction is consoleBox.
				return (int)this.box.Width;
			}
		}

		Drawable consoleBox = new Drawable ("MainScreen_EquipBoxNone");
		UniformScaledGraphic itemGraphic = new UniformScaledGraphic ();
		Drawable boxBackground = new Drawable ("MainScreen_UpgradeBG");

		public ConsoleHeroEquipmentDisplayItem() {
			// The base box is detached before the field is reassigned, otherwise it would remain
			// as a stray child.
			this.removeChild (this.box);
			this.addChild (this.boxBackground);

			this.boxBackground.NineRect = Drawable.DefaultNineRect;

			this.box = this.consoleBox;
			this.addChild (this.box);

			this.box.NineRect = Drawable.DefaultNineRect;
		}

		public override void Init(LootDef def = null) {
			if (def == null) {
				this.box.LoadFromGraphicName ("MainScreen_EquipBoxNone");
				this.removeChild (this.itemGraphic);
			} else {
				// Re-adding the frame after the item graphic keeps the frame last in child order.
				this.removeChild (this.box);
				this.addChild (this.itemGraphic);
				this.addChild (this.box);

				this.itemGraphic.SetGraphicByID (def.Graphic, 1);

				switch (def.RarityValue) {
				// Trash and Common share a frame. A rarity not listed leaves whatever frame
				// graphic was loaded before.
				case Rarity.Trash:
				case Rarity.Common:
					this.box.LoadFromGraphicName ("MainScreen_EquipBoxCommon");
					break;
				case Rarity.Uncommon:
					this.box.LoadFromGraphicName ("MainScreen_EquipBoxUncommon");
					break;
				case Rarity.Rare:
					this.box.LoadFromGraphicName ("MainScreen_EquipBoxRare");
					break;
				case Rarity.Epic:
					this.box.LoadFromGraphicName ("MainScreen_EquipBoxEpic");
					break;
				case Rarity.Legendary:
					this.box.LoadFromGraphicName ("MainScreen_EquipBoxLegendary");
					break;
				default:
					break;
				}
			}
		}

		public override void Layout(float width, float height, float scale) {
			// The frame size comes from the scale alone. For example, scale 2 gives a 76 by 76
			// frame.
			this.box.Width = boxWidth * scale;
			this.box.Height = boxHeight * scale;

			// The background is inset 6 unscaled pixels on each side. At scale 2 that is 64 by 64
			// at (6, 6).
			this.boxBackground.Width = this.box.Width - 12;
			this.boxBackground.Height = this.box.Height - 12;
			this.boxBackground.X = (this.box.Width - this.boxBackground.Width) / 2;
			this.boxBackground.Y = (this.box.Height - this.boxBackground.Height) / 2;

			// The item graphic extends 2 pixels past the background on each side. At scale 2 that
			// is 68 by 68 at (4, 4).
			this.itemGraphic.SetSize((int)this.boxBackground.Width + 4, (int)this.boxBackground.Height + 4, 1, false);
			this.itemGraphic.X = this.boxBackground.X - 2;
			this.itemGraphic.Y = this.boxBackground.Y - 2;
		}
	}
}
