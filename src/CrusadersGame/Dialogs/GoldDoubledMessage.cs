/*
 * Shows a single-message popup in a speech bubble that reports a gold amount and its double,
 * closable by clicking the background.
 */
using System;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using CrusadersGame.Defs;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
	public class GoldDoubledMessage : Dialog
	{
		private Drawable background = new Drawable();
		private Drawable goldText = new Drawable();

		public GoldDoubledMessage(Drawable parentClip) : base(parentClip)
		{
			DialogWidth = 700;
			DialogHeight = 100;

			background = new Drawable("UI_TutorialSpeechBubble");
			background.NineRect = Drawable.DefaultNineRect;
			background.Width = DialogWidth;
			background.Height = DialogHeight;
			goldText.TextAreaWidth = DialogWidth;

			addChild(background);
			addChild(goldText);

			ClickBackgroundToClose = true;
		}

		public void Show(double goldAmount)
		{
			// Both values come from the same input, so the after amount is always exactly twice
			// the before amount (for example 1500 and 3000) before formatting.
			string goldBeforeText = Utils.FormatBigNumber(goldAmount);
			string goldAfterText = Utils.FormatBigNumber(goldAmount * 2);

			string dialogMessage = CrusadersGameDataSet.Instance.GetTextDefineByKey("gold_doubled_text");
			// The localised text carries BEFORE and AFTER placeholders, which are replaced with
			// the two formatted numbers.
			dialogMessage = dialogMessage.Replace("BEFORE", goldBeforeText).Replace("AFTER", goldAfterText);

			goldText.SetTextWithHighlightFormating(dialogMessage, new Color(1.0f, 0.902f, 0.251f), "Tiamat36", "center", 1f);

			// Centres the rendered text vertically within the 100 px bubble.
			goldText.Y = (DialogHeight - goldText.TextHeight) / 2;

			ShowDialog(null);
		}
	}
}
