/*
 * Shows a prompt asking the player to leave a review, with a portrait, a message and two buttons.
 * "Leave Review" opens the configured Android rating URL and hides the dialog; "Maybe Later" and
 * the background's close both just hide it. Show sets the text before Layout, because the layout
 * measures the text and derives the final dialog height from where the buttons land.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using CrusadersGame.GameScreen;
using UnityGameEngine.Utilities;
using CrusadersGame.GameUtils;

namespace CrusadersGame.Dialogs
{
	public class RateUsDialog : Dialog 
	{
		private GenericDialogBackground background;
		
		private Drawable text = new Drawable();
		private UniformScaledGraphic bruenor = new UniformScaledGraphic(150, 140);
		private Drawable border = new Drawable("NPCDialogPortrait");
		
		private DrawableButton leftButton = new DrawableButton("Button_SimpleGreen");
		private DrawableButton closeButton = new DrawableButton("Button_SimpleRed");
		
		public RateUsDialog(Drawable parentClip) : base(parentClip) 
		{
			// The background gets the parameterless Hide overload as its close callback.
			background = new GenericDialogBackground("Rate Us", 400, 400, Hide, false, true);
			addChild(background);
			
			leftButton.MatchTextSize = false;
			closeButton.MatchTextSize = false;

			closeButton.OnClick = Hide;
			leftButton.OnClick = LeaveReview;
			bruenor.SetGraphicByID(13, 1);
			
			border.NineRect = Drawable.DefaultNineRect;
			
			addChild(border);
			addChild(bruenor);
			addChild(text);
			addChild(leftButton);
			addChild(closeButton);
		}

		/// <summary>
		/// This parameterless wrapper fits the button click callbacks and always hides with
		/// animation rather than instantly.
		/// </summary>
		private void Hide()
		{
			Hide(false);
		}
	
		public void Show()
		{
			text.SetText("Ye seem to really be enjoyin' the game!\nWhy not leave us a review and let the world know what they be missin'?", "Verdana18");
			leftButton.SetButtonText("Leave Review", "Tiamat14");
			closeButton.SetButtonText("Maybe Later", "Tiamat14");
			Layout();
			ShowDialog();
		}

		private void LeaveReview()
		{
			Application.OpenURL(GameSettings.RateURLAndroid);
			Hide();
		}
		
		private void Layout()
		{
			DialogWidth = 550;
			DialogHeight = 280;
			
			// The first background layout at 280 is needed so that BottomOfTitleBar is valid for
			// placing the portrait.
			background.Layout(DialogWidth, DialogHeight);
			
			border.Width = bruenor.MaxWidth + 14;
			border.Height = bruenor.MaxHeight + 35;
			border.X = 25;
			border.Y = background.BottomOfTitleBar + 10;

			bruenor.X = border.X + 10;
			bruenor.Y = border.Y + 17;
			
			// The text fills the space right of the portrait, minus 20 gap and 15 margin. For
			// example, with a 150 portrait at X 35: 550 − 35 − 150 − 35 = 330. The text is set
			// again so it wraps at the new width.
			text.TextAreaWidth = DialogWidth - bruenor.X - bruenor.MaxWidth - 20 - 15;
			text.SetText(text.GetText(), text.GetFont());
			text.X = bruenor.X + bruenor.MaxWidth + 20;
			// The text block is centred vertically against the portrait.
			text.Y = bruenor.Y + ((bruenor.MaxHeight - text.TextHeight) / 2);


			const int bWidth = 140;
			const int bHeight = 40;
			
			leftButton.SetWidth(bWidth);
			closeButton.SetWidth(bWidth);
			
			leftButton.SetHeight(bHeight);
			closeButton.SetHeight(bHeight);
			
			// The buttons are spaced with three equal gaps: (550 − 280) / 3 = 90, so they sit at
			// 90 and 320, leaving 90 on the right.
			var margin = (DialogWidth - 2 * bWidth) / 3;
			leftButton.X = margin;
			closeButton.X = leftButton.X + bWidth + margin;
			
			leftButton.Y = bruenor.Y + (bruenor.MaxHeight) + 5 + 22;
			closeButton.Y = leftButton.Y;

			// The final height is taken from the buttons' bottom plus 25, and the background is
			// laid out again to match.
			DialogHeight = (int) (closeButton.Y + bHeight + 25);

			background.Layout(DialogWidth, DialogHeight);
		}
	}
}
