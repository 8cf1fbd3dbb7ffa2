/*
 * Shows a popup with a download's file name, a loading animation and a percentage progress bar for
 * a WebRequest, and hides it once the request reports IsDone. Show sets the box up and either
 * shows everything at once or hides the background, text and circle until a SimpleTimer calls
 * ShowAfterDelay. It then registers the box with DialogManager for per-frame updates. Each Update
 * reads the request's Progress, redraws the bar through DrawProgressBar and calls Hide when the
 * request is done. BlockerInfo controls the blocker: null gives none, and a zero-alpha colour
 * gives a clear one when transparency is requested.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Network;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.Dialogs
{
	public class DownloadingBox : Dialog
	{
		private Drawable background = new Drawable("GameList_PopUpBg");
		Drawable text = new Drawable();
		Drawable nametext = new Drawable();
		Drawable loadingCircle = new Drawable("LoadingCircle");
		/// <summary>
		/// These sizes also become DialogWidth and DialogHeight and drive all the layout arithmetic
		/// below.
		/// </summary>
		int boxWidth = 270;
		int boxHeight = 110;
		bool initialTransparent = false;
		bool alwaysTransparent = false;

		int currentProgress = -1;
		WebRequest currentRequest;

		Drawable progressBarBG;
		Drawable progressBar;


		public DownloadingBox(Drawable parentClip) : base(parentClip)
		{
			PlayDialogSounds = false;
			BlockerInfo = null;

			DialogWidth = boxWidth;
			DialogHeight = boxHeight;
			
			name = "DownloadingBox";

			background.NineRect = new Rect(0.3f, 0.3f, 0.7f, 0.7f);
			background.Width = boxWidth;
			background.Height = boxHeight;
			addChild(background);

			addChild(text);
			addChild(loadingCircle);
			addChild(nametext);
		}

		public void ShowAfterDelay()
		{
			
			// Does nothing if the box has no parent when the delay timer fires.
			if(Parent == null)
			{
				return;
			}
			

			// The dialog is already shown by now, so DialogManager must recompute its blockers to
			// pick up the new one.
			BlockerInfo = new DialogBlockerInfo();
			if(alwaysTransparent)
			{
				BlockerInfo.BlockerColor = new Color(0,0,0,0);
			}
			DialogManager.Instance.UpdateBlockers();

			background.Alpha = 1;
			addChild(text);
			addChild(loadingCircle);
		}

		public void Show(string name, WebRequest request, float delay = 0, bool initialTransparent = false, bool alwaysTransparent = false, string downloadingText = "Downloading")
		{
			currentRequest = request;
			this.initialTransparent = initialTransparent;
			this.alwaysTransparent = alwaysTransparent;
			// With a delay, the box starts with no visible content and no blocker, unless
			// initialTransparent is set, in which case a clear blocker is installed at once.
			if(delay != 0)
			{
				background.Alpha = 0;
				removeChild(text);
				removeChild(loadingCircle);
				BlockerInfo = null;
				SimpleTimer t = new SimpleTimer(delay, ShowAfterDelay, false);
				if(initialTransparent)
				{
					BlockerInfo = new DialogBlockerInfo();
					BlockerInfo.BlockerColor = new Color(0,0,0,0);
				}
			}
			else
			{
				background.Alpha = 1;
				addChild(text);
				addChild(loadingCircle);

				// On the immediate path a new blocker is created only when the box isn't already
				// active, so showing it again keeps the existing blocker.
				if(Active == false)
				{
					BlockerInfo = new DialogBlockerInfo();
					if(alwaysTransparent)
					{
						BlockerInfo.BlockerColor = new Color(0,0,0,0);
					}
				}
			}

			Active = true;
			parentClip.addChild(this);



			float lw = loadingCircle.Width;
			loadingCircle.Y = boxHeight / 2;
			loadingCircle.X = lw; 
			loadingCircle.gotoAndPlay(0, Drawable.PlayMode.Forwards);
			

			// Only the last path segment is shown, so "a/b/file.bin" shows as "Downloading:
			// file.bin", and a name with no slash is shown whole.
			string[] assnames = name.Split('/');
			nametext.SetText(downloadingText + ": " + assnames[assnames.Length - 1], "Tiamat14", "left", 1.0f);
			nametext.X = (boxWidth - nametext.TextWidth) / 2;
			nametext.Y = 10;

			ShowDialog(null);
			currentProgress = -1;
			DialogManager.Instance.AddDialogToUpdate(this);
		}


		public void DrawProgressBar()
		{

			// The bar is 160x24 with a 1-pixel border, so the fill is Progress times 158,
			// truncated; Progress 0.5 gives a 79-pixel fill.
			int barWidth = 160;
			int barHeight = 24;
			int border = 1;

			if(progressBarBG == null)
			{
				progressBarBG = new Drawable();
				addChild(progressBarBG);
			}
			progressBarBG.GetSprite().SetAsBox(barWidth, barHeight, null, false, new Rect(), new Color(0,0,0,127), new Color(0,0,0,127));


			if(progressBar == null)
			{
				progressBar = new Drawable();
				addChild(progressBar);

			}

			int pbw = (int)(currentRequest.Progress * (barWidth - border * 2));
			progressBar.GetSprite().SetAsBox(pbw, barHeight - border * 2, null, false, new Rect(), new Color(0,255,0,127), new Color(0,255,0,127));

			float lw = loadingCircle.Width;

			// Centres the bar in the space right of the loading circle: with a 40-wide circle, X =
			// 40 + (270 - 40 - 160) / 2 = 75 and Y = (110 - 24) / 2 = 43.
			progressBarBG.X = lw + (boxWidth - lw - barWidth) / 2;
			progressBarBG.Y = (boxHeight - barHeight) / 2;

			// The percentage is rounded up, so Progress 0.421 shows as "43%".
			text.SetText(Math.Ceiling(currentRequest.Progress * 100) + "%", "Tiamat14", "left", 1.0f);
			text.X = progressBarBG.X + (barWidth - text.TextWidth) / 2;
			text.Y = (boxHeight - text.TextHeight) / 2;

			progressBar.X = progressBarBG.X + border;
			progressBar.Y = progressBarBG.Y + border;

			// Moves the text to the last child index so it is drawn over the bar.
			setChildIndex(text, NumChildren - 1);

		}

		public override void Update(float timeElapsed)
		{
			base.Update(timeElapsed);
			// The percentage is rounded up the same way as the label, and the done check runs only
			// inside the redraw branch.
			int pgs = (int)Math.Ceiling(currentRequest.Progress * 100);
			if(currentProgress != pgs)
			{
				DrawProgressBar();

				if(currentRequest.IsDone)
				{
					Hide(false);
				}
			}
		}
	}

}
