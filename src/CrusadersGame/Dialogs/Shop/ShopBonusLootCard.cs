/*
 * Shows a chest card beside a dark text box that holds a bonus description. Init fills the card
 * and the text. Layout offsets the card by half its full size and puts a 255×110 box overlapping
 * the card's right edge by 10 px, with the text centred inside. Layout ignores its width and
 * height arguments. GetProperWidth returns the card's full width, which GoldenEpicNotification
 * uses to place this to its left.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.Loot;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Shop
{
	public class ShopBonusLootCard : Drawable
	{
		protected ChestCard card = new ChestCard();

		protected Drawable textBox = new Drawable("UI_DarkTextBoxBG");

		protected Drawable bonusText = new Drawable();

        public ChestCard Card
        {
			get
            {
				return card;
            }
        }

		private int padding = 25;

		public ShopBonusLootCard()
		{
			this.textBox.NineRect = new Rect(0.25f, 0.25f, 0.75f, 0.75f);
			this.addChild(this.card);
			this.addChild(this.textBox);
			this.addChild(this.bonusText);
		}

		public void Init(ChestCardDef cardDef, string text)
		{
			this.card.Init(cardDef, true, null);
			this.bonusText.TextAreaWidth = 230f;
			this.bonusText.SetText(text, "Verdana20", "center", 0.8f);
		}

		public virtual void Layout(int width, int height)
		{
			this.card.X = this.card.FullWidth / 2;
			this.card.Y = this.card.FullHeight / 2;
			// The 230 px text area plus 25 padding leaves 12.5 px on each side of the text.
			this.textBox.Width = 230 + padding;
			this.textBox.Height = 110f;
			this.textBox.X = this.card.FullWidth - 10;
			this.textBox.Y = 20f;
			this.bonusText.X = this.textBox.X + (this.textBox.Width - this.bonusText.TextAreaWidth) / 2f;
			// Centres the text vertically in the box using its current TextHeight.
			this.bonusText.Y = this.textBox.Y + this.textBox.Height / 2f - this.bonusText.TextHeight / 2f;
		}

		public float GetProperWidth()
		{
			return this.card.FullWidth;
		}
	}
}
