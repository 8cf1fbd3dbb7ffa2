/*
 * Promo panel describing a unique chest: a fixed title at the top, the given description below it,
 * and the chest's graphic centred in the space left underneath. Init sets the description and
 * graphic, and Layout stacks them within the given size.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.Promo
{
	public class ChestDisplay : Drawable
	{
		protected Drawable background = new Drawable("FancyInnerContainerBox");

		protected UniformScaledGraphic chestGraphic = new UniformScaledGraphic(72, 72, 1);

		protected Drawable title = new Drawable();
		protected Drawable explanation = new Drawable();

		public ChestDisplay()
		{
			background.NineRect = Drawable.DefaultNineRect;
			title.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("mini_event_promo_dialog_unique_chest_title"), "Tiamat20");

			addChild(background);
			addChild(title);
			addChild(explanation);
			addChild(chestGraphic);
		}

		public void Init(string description, ChestTypeDef chest)
		{
			// Wrapped at 0.75 scale; the console font replaces it but keeps the alignment.
			explanation.SetText(description, "Verdana14", "center", .75f);

			if (GameSettings.IsConsole)
				explanation.SetText(explanation.GetText(), "Tiamat14", explanation.GetAlignment());

			chestGraphic.SetGraphicByID(chest.GraphicID);
		}

		public void Layout(int width, int height)
		{
            background.Width = width;
			background.Height = height;

			title.CenterHorizontallyOn(background);
			title.Y = 5;

            explanation.TextAreaWidth = width - 20;
			// Re-wraps the existing text to the new area width, so TextHeight below reflects it.
			explanation.ReSetText();
			explanation.X = 10;
			explanation.Y = title.Y + title.TextHeight;

			chestGraphic.CenterHorizontallyOn(background);
			// Centres the graphic in the space left below the text. Example: height 200, text at
			// 25 and 45 tall, graphic 72 high gives 70 + (200 - 70 - 72) / 2 = 99.
			chestGraphic.Y = explanation.Y + explanation.TextHeight + (height - explanation.Y - explanation.TextHeight - chestGraphic.MaxHeight) / 2;
		}
	}
}
