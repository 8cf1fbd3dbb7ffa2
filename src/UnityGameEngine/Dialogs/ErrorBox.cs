/*
 * Shows an icon-only dialog in the bottom-right corner that fades in, stays for showTime seconds,
 * fades out and hides. Clicking the icon opens a message box with the stored message. The timer
 * created in Show calls FadeOut, and FadeOut's tween finish calls FinishHide.
 */
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Dialogs
{
	public class ErrorBox : Dialog 
	{
		private DrawableButton icon = new DrawableButton("FriendsList_CancelBtn", string.Empty);

		private string message = string.Empty;

		public ErrorBox(Drawable parentClip):base(parentClip)
		{
			PlayDialogSounds = false;

			addChild(icon);

			// Plain assignment replaces any handler already set on the icon.
			icon.OnClick = Clicked;
		}

		public void Clicked()
		{
			DialogManager.Instance.ShowMessageBox(message, "Aww", "Shucks", null, null, null, false);
		}

		public void Show(string message, float showTime = 1)
		{
			// A fully transparent blocker, so the screen behind is not tinted.
			BlockerInfo.BlockerColor = UnityEngine.Color.clear;
			
			this.message = message;

			Active = true;
			parentClip.addChild(this);

            // Keeps a margin of a quarter of the icon's size from the right and bottom edges.
            X = EngineSettings.ScreenWidth - (icon.Width * 1.25f);
            Y = EngineSettings.ScreenHeight - (icon.Height * 1.25f);

			//hide the icon after some seconds
			SimpleTimer showTimer = new SimpleTimer(showTime, FadeOut);

			//show the icon
			SimpleTween fadeInTween = new SimpleTween(
				(float v) => { 
			        icon.background.Alpha = v; 
			    }, 
			    SimpleTween.TweenType.EaseLinear,
				0.0f,
				1.0f,
				0.5f);
		}

		public void FadeOut()
		{
			SimpleTween fadeOutTween = new SimpleTween(
				(float v) => { 
			        icon.background.Alpha = v; 
			    }, 
			    SimpleTween.TweenType.EaseLinear,
				1.0f,
				0.0f,
				0.5f);

			// The dialog is hidden only after the fade-out tween has finished.
			fadeOutTween.OnFinish = FinishHide;
		}
	}	
}
