/*
 * Fixed 800 by 600 disclaimer box with a corner close button. Show fills in the message text,
 * centres it and displays the dialog, and the close button hides it.
 */
using CrusadersGame.Dialogs;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
	public class DisclaimerDialog : Dialog
	{
		Drawable background;
		DrawableButton closeButton = new DrawableButton("CornerCloseButton", string.Empty);
		Drawable text = new Drawable();

		int boxWidth = 800;
		int boxHeight = 600;

		public DisclaimerDialog(Drawable parentClip) : base(parentClip)
		{
			background = new Drawable("BGStandard");
			// The text area is 75 percent of the box, which is 600 by 450.
			text.TextAreaWidth = boxWidth * 0.75f;
			text.TextAreaHeight = boxHeight * 0.75f;
			name = "Disclaimer Dialog";

			background.NineRect = new Rect(0.4f, 0.4f, 0.6f, 0.6f);
			background.Width = boxWidth;
			background.Height = boxHeight;
			
			addChild(background);
			addChild(text);
			addChild(closeButton);

			// Pins the close button to the top-right corner.
			closeButton.X = boxWidth - closeButton.Width;
			closeButton.OnClick += ClickedClose;

			DialogWidth = boxWidth;
			DialogHeight = boxHeight;
		
			text.Tint = UnityEngine.Color.black;

			// Gives the text black tint plus an outline effect over the standard background.
			OutlineEffect outline = new OutlineEffect();
			text.AddLiveEffect(outline);

		}

		public void ClickedClose()
		{
			Hide();
		}

		public void Show()
		{
			Active = true;
			parentClip.addChild(this);

			text.SetText("Disclaimer!\n\nThis build is in active development.\n\nMany features are incomplete, missing, or represented by placeholders.\n\nAll content is currently confidential.\n\n Do not share!", "Tiamat36", "center");

			// Horizontal centring uses the measured text size after SetText, so the text must be
			// set first; the top stays fixed at 30.
			Vector2 wordDimensions = text.GetSprite().TextDimensions;
			
			text.X = (boxWidth - wordDimensions.x) /2;
			text.Y = 30;

			ShowDialog(null);
		}

		public override void Hide(bool instant = false)
		{
			base.Hide(instant);
		}
	}
}
