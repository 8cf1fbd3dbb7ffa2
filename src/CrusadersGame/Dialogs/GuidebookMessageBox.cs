/*
 * Shows a centred help message box with a title, wrapped body text, an animated wizard portrait, a
 * Continue button and a close button. It reports true or false to a caller-supplied callback. Show
 * stores the message, resets the portrait, starts an endless breathing animation and lays
 * everything out. The two close paths stop that animation before reporting. Layout fits the box to
 * two thirds of the screen width and to the measured heights of the text and art.
 */
using UnityGameEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using System;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
	public class GuidebookMessageBox : Dialog
	{	
		public Action<bool> OnDialogClosed;
		private Drawable background = new Drawable("BGStandard");
		private DrawableButton okButton = new DrawableButton("Button_SimpleGreen", "Continue");
		private DrawableButton close = new DrawableButton("UI_CloseButton", string.Empty);
		private Drawable wizard = new Drawable("ProTipPortraitWizard");
		private Drawable wizardBackgroundCircle = new Drawable("ProTipPortraitCircle");
		private Drawable title = new Drawable();
		private Drawable text = new Drawable ();
		private int boxWidth = 290;
		private int boxHeight = 170;
		private float wizardY = 120f;
		/// <summary>
		/// Portrait height captured in the constructor, used to undo any partly finished breath
		/// when the box is shown again.
		/// </summary>
		private float wizardHeight;
		private float wizardHeightChange = 3f;
		private string dialogContent;
		/// <summary>
		/// Always points to the tween currently running, so Stop on it ends the breathing loop.
		/// </summary>
		private SimpleTween wizardBreath; //Simple tweens for Wizard Animation.

		public GuidebookMessageBox(Drawable parentClip) : base(parentClip)
		{
			name = "GuidebookMessageBox";
			background.NineRect = new UnityEngine.Rect(0.4f, 0.4f, 0.6f, 0.6f);

			title.SetTint (255, 232, 66);

			// The portrait's bottom edge is fixed at wizardY, which is 45 px less than its full
			// height (its height plus 5, minus 50).
			wizardY = wizard.Height + 5 - 50;
			wizardHeight = wizard.Height;

			wizardBackgroundCircle.X = -30;
			wizardBackgroundCircle.Y = -50;

			wizard.X = wizardBackgroundCircle.X;
			wizard.NineRect = new UnityEngine.Rect(0f,0.3f,1f,0.8f);

			okButton.SetWidth((int)okButton.Width + 20);

			addChild(background);
			addChild(title);
			addChild(text);
			addChild(wizardBackgroundCircle);
			addChild(wizard);
			addChild(okButton);
			addChild(close);

			close.OnClick += ClickedCancel;
			okButton.OnClick += ClickedOK;
		}

		public void ClickedCancel()
		{
			// Cancel and the close button report false. The guidebook menu only reopens on true.
			wizardBreath.Stop ();
			if (OnDialogClosed != null) OnDialogClosed(false);

			Hide(false);
		}

		public void ClickedOK()
		{
			wizardBreath.Stop ();
			if (OnDialogClosed != null) OnDialogClosed(true);

			Hide(false);
		}

		public void FadeOut() 
		{
			// Fades every visible part from full to zero opacity over half a second, then closes
			// as a cancel.
			SimpleTween fade = new SimpleTween (delegate(float v) {
				background.Alpha = v;
				title.Alpha = v;
				text.Alpha = v;
				wizardBackgroundCircle.Alpha = v;
				wizard.Alpha = v;
				okButton.Alpha = v;
				close.Alpha = v; 
			}
			, SimpleTween.TweenType.EaseLinear, 1f, 0f, 0.5f);
			fade.OnFinish += ClickedCancel;
		}

		public void Show(string title, string message, string okText, Action<bool> callbackFunction)
		{
			// Restores the full height and anchor so a breath interrupted by an earlier close does
			// not carry over.
			wizard.Height = wizardHeight;
			wizardY = wizard.Height + 5 - 50;

			wizardAnimationBreathIn ();

			dialogContent = message;
			Active = true;
			OnDialogClosed = callbackFunction;
			parentClip.addChild(this);

			this.title.SetText(title, "Tiamat19", "left", 1.0f);

			Layout();

			ShowDialog(null);
		}

		/// <summary>
		/// Shrinks the portrait by 3 px over one second. Setting Y to wizardY minus the height
		/// keeps the portrait's bottom edge still while it shrinks.
		/// </summary>
		public void wizardAnimationBreathIn() 
		{
			//Breathing In Animation
			wizardBreath = new SimpleTween (delegate(float value) { 
				wizard.Height = value; 
				wizard.Y = (int)(wizardY - value);
			}
			, SimpleTween.TweenType.EaseLinear, wizard.Height, wizard.Height - wizardHeightChange, 1f, true);
			//Once Done Breathing In, our Wizard needs to Breathe out using a seperate simple tween
			wizardBreath.OnFinish += wizardAnimationBreathOut;
		}

		public void wizardAnimationBreathOut() 
		{
			//Breathing Out Animation
			wizardBreath = new SimpleTween (delegate(float value) { 
				wizard.Height = value; 
				wizard.Y = (int)(wizardY - value);
			}
			, SimpleTween.TweenType.QuadEaseIn, wizard.Height, wizard.Height + wizardHeightChange, 1f, true);
			wizardBreath.OnFinish += wizardAnimationBreathIn;
		}

		public override void ResolutionChanged(int width, int height)
		{
			base.ResolutionChanged(width, height);
			Layout();
		}

		public void Layout()
		{
			// Example: a 1280 px screen gives a box width of 853 and X = 640 - 426 = 214.
			boxWidth = GameSettings.ScreenWidth * 2/3;
			int horizontalBuffer = 10;
			X = GameSettings.ScreenWidth / 2 - boxWidth / 2;

			text.TextAreaWidth = boxWidth - horizontalBuffer * 4;
			// The body is rendered here, not in Show, so a resolution change wraps it again at the
			// new width.
			text.SetText(dialogContent, "Verdana14", "left", 1.0f);
			background.Width = boxWidth;

			title.X = (boxWidth - title.GetSprite().TextDimensions.x) / 2;
			title.Y = wizardBackgroundCircle.Height / 4f + 10;

			text.X = (boxWidth - text.GetSprite().TextDimensions.x) / 2;
			text.Y = wizardBackgroundCircle.Height - 15;

			// Height is the sum of the title, body, button and portrait-circle heights; there is
			// no separate padding.
			boxHeight = (int)(title.TextHeight + text.TextHeight + okButton.Height + wizardBackgroundCircle.Height);

			Y = GameSettings.ScreenHeight / 2 - boxHeight/ 2;
			background.Height = boxHeight;

			okButton.X = boxWidth / 2 - okButton.Width / 2;
			okButton.Y = boxHeight - okButton.Height * 1.5f;

			close.Y = close.Height / 2;
			close.X = boxWidth - close.Width * 2;

			DialogWidth = boxWidth;
			DialogHeight = boxHeight;
		}
		
	}
}
