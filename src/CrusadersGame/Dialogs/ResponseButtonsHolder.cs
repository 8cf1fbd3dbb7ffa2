/*
 * Shows a row of dialog response buttons: a green accept and red refuse pair, or a single centred
 * blue accept button when there is no refuse text. UpdateTexts switches between the two modes and
 * records which one is active, and Layout positions the buttons within a given width based on that
 * mode.
 */
using UnityGameEngine.Display;
using CrusadersGame.GameUtils;

namespace CrusadersGame.Dialogs
{
	public class ResponseButtonsHolder : Drawable
	{
		private const int ButtonWidth = 120;
		private const int ButtonHeight = 40;

		private DrawableButton acceptButton = new DrawableButton("Button_SimpleGreen");
		private DrawableButton refuseButton = new DrawableButton("Button_SimpleRed");
		public DrawableButton AcceptButton { get { return acceptButton; } }
		public DrawableButton RefuseButton { get { return refuseButton; } }

		private string Font;
		private bool isSingle = false;

		public ResponseButtonsHolder(string yesText, string noText, string font = "Tiamat18")
		{
			Font = font;

			acceptButton.NineRect = Drawable.DefaultNineRect;
			refuseButton.NineRect = Drawable.DefaultNineRect;

			acceptButton.SetWidth(ButtonWidth);
			acceptButton.SetHeight(ButtonHeight);

			refuseButton.SetWidth(ButtonWidth);
			refuseButton.SetHeight(ButtonHeight);

			acceptButton.MatchTextSize = false;
			refuseButton.MatchTextSize = false;

			acceptButton.UseDropShadow = true;
			refuseButton.UseDropShadow = true;

			refuseButton.DropShadowTint = UIConstants.ButtonColors.RedShadow;

			addChild(acceptButton);
			addChild(refuseButton);

			UpdateTexts(yesText, noText);

			isGamepadTraversible = true;
		}

		public void UpdateTexts(string yesText = "Yes", string noText = "")
		{
			// The refuse button is always detached first, then re-added only in pair mode, so it
			// is never added twice.
			removeChild(refuseButton);
			// Only an empty string selects single mode; the default argument gives single mode,
			// while null goes to the pair branch.
			if (noText != string.Empty)
			{
				addChild(refuseButton);
				// Init restyles the accept button's graphic for each mode, which is why the shadow
				// tint is also reset here.
				acceptButton.Init("Button_SimpleGreen", string.Empty, Font);
				acceptButton.DropShadowTint = UIConstants.ButtonColors.GreenShadow;
				acceptButton.SetButtonText(yesText, Font);
				refuseButton.SetButtonText(noText, Font);
				isSingle = false;
			}
			else
			{
				acceptButton.Init("Button_SimpleBlue", string.Empty, Font);
				acceptButton.DropShadowTint = UIConstants.ButtonColors.BlueShadow;
				acceptButton.SetButtonText(yesText, Font);
				isSingle = true;
			}
		}

		public void Layout(int width)
		{
			if (!isSingle)
			{
				// Three equal gaps are used. At width 400: (400 − 240) / 3 = 53, so accept sits at
				// 53 and refuse at 400 − 120 − 53 = 227.
				var margin = (int) ((width - acceptButton.Width - refuseButton.Width)/3f);
				acceptButton.X = margin;
				refuseButton.X = width - refuseButton.Width - margin;
			}
			else
			{
				// At width 400, a single 120-pixel button is centred at X = 140.
				acceptButton.X = (width - acceptButton.Width)/2f;
			}
		}
	}
}
