/*
 * Shows an "event ends" countdown. A whole-number timeRemaining drops by one for every 1.0 of
 * accumulated Update time, and the formatted text is redrawn on each tick. Init sets the count and
 * draws it once; Update then carries it down to zero and holds it there. Console builds widen the
 * box to 210 and swap in the Tiamat fonts.
 */
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Event
{
	public class EventTimerDisplay : Drawable
	{
		public readonly int FixedWidth = 175;
		public readonly int FixedHeight = 35;

		private int timeRemaining;
		private float timeFraction; // same as timeremaining but accounts for fps

		// controls
		protected Drawable background = new Drawable("FancyInnerContainerBox");
		protected Drawable text = new Drawable();
		protected Drawable title = new Drawable();

		public EventTimerDisplay()
		{
			background.NineRect = Drawable.DefaultNineRect;

			// always set sprite sizes because sprites are reused
			background.Width = FixedWidth;
			background.Height = FixedHeight;
			text.TextAreaWidth = FixedWidth;
			title.TextAreaWidth = FixedWidth;

			if (GameSettings.IsConsole)
			{
				background.Width = 210;
				background.Height = 35;
				text.TextAreaWidth = 210;
				title.TextAreaWidth = 210;
			}

			text.SetText("99 Days 99 Hours 99 Minutes", "Verdana11", "left", 1.0f);
			title.SetText("EVENT ENDS", SpecialEventDialog.BoxTitleFont, "center", 1.0f);
			title.Tint = SpecialEventDialog.BoxTitleColor;
			if (GameSettings.IsConsole)
			{
				title.SetText(title.GetText(), "Tiamat12", title.GetAlignment(), 1f);
			}

			addChild(background);
			addChild(title);
			addChild(text);
		}

		public void Init(int timeRemaining)
		{
			this.timeRemaining = timeRemaining;
			timeFraction = 0.0f;

			// The fraction was just zeroed, so this call adds nothing and does not tick. The
			// SetText below is what first shows the new count.
			Update(0.0f);

			// The second FormatTime argument is true only when fewer than 60 remain.
			text.SetText(Utils.FormatTime(timeRemaining, timeRemaining < 60), "Verdana11", "center", 1.0f);
			if (GameSettings.IsConsole)
			{
				text.SetText(text.GetText(), "Tiamat14", text.GetAlignment(), 1f);
			}

			Layout();
		}

		private void Layout()
		{
			// The title sits 2 short of the 35-high edge and the time text 4 from the other.
			// FixedHeight still works on console because the height stays 35 there.
			title.Y = FixedHeight - title.TextHeight - 2;
			text.Y = 4;
		}

		public void Update(float timeElapsed)
		{
			timeFraction += timeElapsed;

			if (timeFraction >= 1.0f)
			{
				// Any excess over 1.0 is dropped: frames of 0.4 reach 1.2 on the third frame,
				// tick, and restart from 0 rather than 0.2.
				timeFraction = 0.0f; // reset fraction
				timeRemaining--; // decrement count
				if (timeRemaining < 0)
				{
					timeRemaining = 0; // clamp it
				}

				text.SetText(Utils.FormatTime(timeRemaining, timeRemaining < 60), "Verdana11", "center", 1.0f);
				// A bit sloppy but format time string changes drastically when adding  extra text
				if (text.Y + text.TextHeight > background.Height)
				{
					// If the standard font would spill past the background, the same string is
					// redrawn in the smaller Verdana9.
					text.SetText(Utils.FormatTime(timeRemaining, timeRemaining < 60), "Verdana9", "center", 1.0f);
				}
				if (GameSettings.IsConsole)
				{
					// On console, Tiamat14 replaces whichever Verdana size was chosen above.
					text.SetText(text.GetText(), "Tiamat14", text.GetAlignment(), 1f);
				}
			}
		}
	}
}
