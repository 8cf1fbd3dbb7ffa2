/*
 * Shows exception text full screen over an 80% black blocker. Clicking the background closes the
 * dialog.
 */
using System;
using UnityGameEngine.Core;
using UnityGameEngine.Display;

namespace UnityGameEngine.Dialogs
{
	public class ExceptionLogDialog : Dialog 
	{
		private Drawable background;
		private Drawable backgroundBounds;

		private Drawable text = new Drawable();

		public ExceptionLogDialog(Drawable parentClip):base(parentClip)
		{
			PlayDialogSounds = false;

			DialogWidth = EngineSettings.ScreenWidth;
			DialogHeight = EngineSettings.ScreenHeight;

			BlockerInfo.BlockerColor = new UnityEngine.Color(0.0f,0.0f,0.0f,0.8f);
			
			// The text area takes 90% of the screen, and Show offsets it by 5%, which leaves equal
			// margins on each side.
			text.TextAreaWidth = DialogWidth * 0.9f;
			text.TextAreaHeight = DialogHeight * 0.9f;

			name = "Exception Log";

			addChild(text);
			ClickBackgroundToClose = true;
		}

		public void Show(string exception)
		{
			Active = true;

			parentClip.addChild(this);

			text.SetText(exception, "Verdana14");
			text.X = DialogWidth * 0.05f;
			text.Y = DialogHeight * 0.05f;
			
			ShowDialog();
		}
	}
}
