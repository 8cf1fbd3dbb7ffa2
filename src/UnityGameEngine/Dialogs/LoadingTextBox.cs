/*
 * Shows a loading message beside a spinning circle, either at once or after a delay. With a delay,
 * Show hides the contents and blocker and restarts delayTimer. ShowAfterDelay then reveals the
 * contents and rebuilds the blocker. Hide chooses an instant hide when the timer is still pending.
 */
using UnityEngine;

using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Dialogs
{
	public class LoadingTextBox : Dialog 
	{
		private bool initialTransparent;
		private bool alwaysTransparent;

		private Drawable background = new Drawable("GameList_PopUpBg");
		private Drawable text = new Drawable();
		private Drawable loadingCircle = new Drawable("LoadingCircle");
		
		private int boxWidth = 270;
		private int boxHeight = 90;

		private SimpleTimer delayTimer = new SimpleTimer();

		public LoadingTextBox(Drawable parentClip):base(parentClip)
		{
			PlayDialogSounds = false;
		
			DialogWidth = boxWidth;
			DialogHeight = boxHeight;

			name = "LoadingBox";

			background.NineRect = new Rect(0.3f, 0.3f, 0.7f, 0.7f);
			background.Width = boxWidth;
			background.Height = boxHeight;
			addChild(background);
			
			addChild(text);
			addChild(loadingCircle);
		}

		public void ShowAfterDelay()
		{
			// If the box has been detached before the delay ends, nothing is revealed.
			if(Parent == null) return;

			BlockerInfo = new DialogBlockerInfo();

			if(alwaysTransparent)
			{
				BlockerInfo.BlockerColor = new Color(0.0f, 0.0f, 0.0f, 0.0f);
			}

			// Blockers are refreshed because BlockerInfo was just replaced.
			DialogManager.Instance.UpdateBlockers();

			background.Alpha = 1.0f;
			addChild(text);
			addChild(loadingCircle);
		}

		public void Show(string message, float delay = 0, bool initialTransparent = false, bool alwaysTransparent = false)
		{
			this.initialTransparent = initialTransparent;
			this.alwaysTransparent = alwaysTransparent;

			// Any non-zero delay defers the reveal; 0 shows the contents at once.
			if(delay != 0)
			{
				background.Alpha = 0;
				removeChild(text);
				removeChild(loadingCircle);
				BlockerInfo = null;

				// Stopping first means a repeated Show restarts the full delay.
				if(delayTimer.Active)
				{
					delayTimer.Stop();
				}

				delayTimer.Start(delay, ShowAfterDelay);

				// During the wait the blocker is either transparent (initialTransparent) or absent
				// (null).
				if(initialTransparent)
				{
					BlockerInfo = new DialogBlockerInfo();
					BlockerInfo.BlockerColor = new Color(0.0f, 0.0f, 0.0f, 0.0f);
				}
			}
			else
			{
				background.Alpha = 1;
				addChild(text);
				addChild(loadingCircle);

				// A new blocker is built only when the box is not already active, so a box that is
				// showing keeps its current one.
				if(!Active)
				{
					BlockerInfo = new DialogBlockerInfo();
					if(alwaysTransparent)
					{
						BlockerInfo.BlockerColor = new Color(0.0f, 0.0f, 0.0f, 0.0f);
					}
				}
			}

			Active = true;
			parentClip.addChild(this);
			
			float circleX = loadingCircle.Width;

			loadingCircle.Y = boxHeight/2;
			loadingCircle.X = circleX;

			loadingCircle.gotoAndPlay();

			text.SetText(message, "Tiamat14");
			// Centres the text in the space right of the circle: with a circle 40 wide and text
			// 100 wide, X = 40 + (270 - 40 - 100) / 2 = 105.
			text.X = circleX + (boxWidth - circleX - text.TextWidth)/2;
			text.Y = (boxHeight - text.TextHeight)/2;

			dt.TransitionIn();
		}

		public override void Hide(bool instant = false)
		{
			// The instant argument is not used. A box still waiting on its delay hides instantly,
			// and a visible one hides normally.
			base.Hide(delayTimer.Active);
			
			delayTimer.Stop();
		}
	}
}
