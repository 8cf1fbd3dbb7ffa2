/*
 * Shows a centred message in a box for showTime seconds, then a timer hides it.
 */
using UnityEngine;

using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Dialogs
{
	public class Notification : Dialog 
	{
		private Drawable background = new Drawable("GameList_PopUpBg");
		private Drawable text = new Drawable();
		
		private int boxWidth = 270;
		private int boxHeight = 90;

		public Notification(Drawable parentClip):base(parentClip)
		{
			PlayDialogSounds = false;

			if(UnityGameEngine.Core.Display.HighDensityDisplay)
			{
				// On high-density displays the box is doubled, from 270x90 to 540x180.
				boxHeight *= 2;
				boxWidth *= 2;
			}							

			DialogWidth = boxWidth;
			DialogHeight = boxHeight;

			name = "Notification";

			background.NineRect = new Rect(0.3f, 0.3f, 0.7f, 0.7f);
			background.Width = boxWidth;
			background.Height = boxHeight;
			addChild(background);
			addChild(text);
		}

		public void Show(string message, float showTime = 1)
		{
			Active = true;
			parentClip.addChild(this);

			text.SetText(message, "Tiamat14");
			// Centres the text using the box size, which already includes the doubling.
			text.X = (boxWidth - text.TextWidth)/2;
			text.Y = (boxHeight - text.TextHeight)/2;
			
			dt.TransitionIn();

			SimpleTimer LeaderboardNotificationTimer = new SimpleTimer(showTime, () => {
				Hide();
			});
		}
	}
}
