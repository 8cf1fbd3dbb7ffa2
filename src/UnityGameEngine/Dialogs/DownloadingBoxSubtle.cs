/*
 * Shows a strip at the bottom of the screen, with no blocker, that gives a download's name and a
 * progress bar and fades in and out with an alpha tween. Show sets it up and starts the fade-in
 * either at once or after a reusable delay timer. Update calls Hide the first time the request
 * reports IsDone and redraws the bar. Hide hides at once if the delay is still pending; otherwise
 * it fades out and lets FadeFinished do the base hide. The timer and the fade tween are fields
 * reused by every Show, so each start stops the previous one.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Network;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Dialogs
{
	public class DownloadingBoxSubtle : Dialog
	{
		
		private Drawable background = new Drawable("GameList_PopUpBg");
		Drawable text = new Drawable();
		Drawable nametext = new Drawable();
		int boxWidth = 300;
		int boxHeight = 80;


		SimpleTimer delayTimer = new SimpleTimer();
		string loadingName = string.Empty;

		int currentProgress = -1;
		WebRequest currentRequest;

		Drawable progressBarBG;
		Drawable progressBar;

		SimpleTween fadeTween = new SimpleTween();

		/// <summary>
		/// Makes Hide run once per Show; Show resets it for the next request.
		/// </summary>
		bool isDone = false;

		public DownloadingBoxSubtle(Drawable parentClip) : base(parentClip)
		{
			PlayDialogSounds = false;
			BlockerInfo = null;

			DialogWidth = boxWidth;
			DialogHeight = boxHeight;
			
			name = "DownloadingBoxSubtle";

			background.NineRect = new Rect(0.3f, 0.3f, 0.7f, 0.7f);
			background.Width = boxWidth;
			background.Height = boxHeight;
			addChild(background);

			addChild(text);
			addChild(nametext);
		}

		public void Show(string name, WebRequest request, float delay)
		{
			isDone = false;
			currentRequest = request;
			// Pins the strip to the bottom edge: a 600-high screen gives Y = 520.
			Y = Core.EngineSettings.ScreenHeight - boxHeight;

			background.Alpha = 1;
			addChild(text);

			Active = true;


			string[] assnames = name.Split('/');
			string rname = assnames[assnames.Length - 1];
			loadingName = rname;
			// Only the label is cut to 40 characters; loadingName keeps the full last segment for
			// the object name and the log.
			if(rname.Length > 40)
			{
				rname = rname.Substring(0, 40);
			}
			nametext.SetText("Downloading: " + rname, "Tiamat12", "left", 1.0f);
			nametext.X = (boxWidth - nametext.TextWidth) / 2;
			nametext.Y = 15;

			if(delay <= 0)
			{
				FadeIn();
			}
			else
			{
				// Restarting the timer drops any fade-in still pending from an earlier Show.
				if(delayTimer.Active)
				{
					delayTimer.Stop();
				}
				delayTimer.Start(delay, FadeIn, false);
			}

			this.SetGameObjectName("Loader:" + loadingName);
			currentProgress = -1;
			DialogManager.Instance.AddDialogToUpdate(this);
		}

		public void FadeIn()
		{
			// The box is attached here rather than in Show, so nothing is on screen during the
			// delay.
			parentClip.addChild(this);
			Alpha = 0;
			// Clearing OnFinish stops an interrupted fade-out's FadeFinished from hiding the box
			// once it has faded in.
			fadeTween.Stop();
			fadeTween.OnFinish = null;
			fadeTween.Init((float a)=>{Alpha = a;}, SimpleTween.QuadEaseIn, 0, 1, 0.3f, false);
		}
		public void FadeOut()
		{
			fadeTween.Stop();
			// The base hide runs only after alpha reaches 0, through FadeFinished.
			fadeTween.OnFinish = FadeFinished;
			fadeTween.Init((float a)=>{Alpha = a;}, SimpleTween.QuadEaseOut, 1, 0, 0.3f, false);
		}

		public override void Hide(bool instant = false)
		{
			// A pending timer means the box never faded in, so it is hidden at once with no fade.
			if(delayTimer.Active)
			{
				delayTimer.Stop();
				base.Hide(true);
			}
			else
			{
				FadeOut();
			}
		}

		private void FadeFinished()
		{
			Debug.Log("Finished Loading:" + loadingName);
			SetGameObjectName("Loader Finished:" + loadingName);
			base.Hide(true);
		}

		public void DrawProgressBar()
		{

			int barWidth = 160;
			int barHeight = 24;
			int border = 1;

			if(progressBarBG == null)
			{
				progressBarBG = new Drawable();
				addChild(progressBarBG);
			}
			progressBarBG.GetSprite().SetAsBox(barWidth, barHeight, null, false, new Rect(), new Color(0,0,0,1), new Color(0,0,0,1));


			if(progressBar == null)
			{
				progressBar = new Drawable();
				addChild(progressBar);

			}

			int pbw = (int)(currentRequest.Progress * (barWidth - border * 2));
			progressBar.GetSprite().SetAsBox(pbw, barHeight - border * 2, null, false, new Rect(), new Color(0,1,0,1), new Color(0,1,0,1));

			progressBarBG.X = (boxWidth - barWidth) / 2;
			// Puts the bar at 80 - 48 = 32, below the name label at Y 15.
			progressBarBG.Y = boxHeight - barHeight*2f;

			progressBar.X = progressBarBG.X + border;
			progressBar.Y = progressBarBG.Y + border;

			text.SetText(Math.Ceiling(currentRequest.Progress * 100) + "%", "Tiamat14", "left", 1.0f);
			text.X = progressBarBG.X + (barWidth - text.TextWidth) / 2;
			// Centres the percentage vertically inside the bar, using the bar's own Height.
			text.Y = progressBarBG.Y + (progressBarBG.Height - text.TextHeight) / 2;

			setChildIndex(text, NumChildren - 1);

		}

		public override void Update(float timeElapsed)
		{
			base.Update(timeElapsed);

			// Hiding starts before this frame's redraw, so the bar can still update to its final
			// value while fading out.
			if(!isDone && currentRequest.IsDone)
			{
				isDone = true;
				Hide(false);
			}
			int pgs = (int)Math.Ceiling(currentRequest.Progress * 100);
			if(currentProgress != pgs)
			{
				DrawProgressBar();
			}
		}
	}

}
