/*
 * Shows a modal message with up to two buttons; OK passes true and Cancel passes false to the
 * stored callback, then the box hides. Sizes and fonts come from virtual properties that
 * MessageBoxLarge overrides. Show sizes the box to fit the text, places buttons according to which
 * labels are empty, and centres the text in the space above them.
 */
using System;
using UnityEngine;
using UnityGameEngine.Display;

namespace UnityGameEngine.Dialogs
{
	public class MessageBox : Dialog 
	{
		private Drawable background;
		private Drawable backgroundBounds;

		private DrawableButton okButton = new DrawableButton("Button_Green", "OK");
		private DrawableButton cancelButton = new DrawableButton("Button_Red", "Cancel");
		private System.Action<bool> callbackFunction;
		private Drawable text = new Drawable();

		private bool enableHide = true;

		/// <summary>
		/// These are also read in the constructor, where C# already dispatches to a subclass
		/// override.
		/// </summary>
		protected virtual int boxWidth { get { return 290; } }
		protected virtual int boxHeight { get { return 170; } }
		protected virtual string fontSize { get { return "Verdana14"; } }
		protected virtual int buttonWidth { get { return 85; } }
		protected virtual int buttonHeight { get { return 35; } }
		protected virtual string buttonFont { get { return "Tiamat14"; } }

		public MessageBox(Drawable parentClip):base(parentClip)
		{
			PlayDialogSounds = false;

			background = new Drawable("BGStandard");
			name = "MessageBox";
			background.NineRect = new Rect(0.4f, 0.4f, 0.6f, 0.6f);
			backgroundBounds = new Drawable();
			backgroundBounds.GetSprite().SetAsBox(boxWidth, boxHeight, null, false, new Rect(), new Color(0.0f, 0.0f, 0.0f, 127.0f), new Color(0.0f, 0.0f, 0.0f, 127.0f), true, null, 1.0f, 1.0f);
			addChild(background);
			addChild(text);

			okButton.MatchTextSize = false;
			cancelButton.MatchTextSize = false;
			okButton.SetWidth(buttonWidth);
			cancelButton.SetWidth(buttonWidth);

			// A height of zero or less keeps the buttons' own height.
			if(buttonHeight > 0)
			{
				okButton.SetHeight(buttonHeight);
				cancelButton.SetHeight(buttonHeight);
			}

			addChild(okButton);
			addChild(cancelButton);

			cancelButton.OnClick += ClickedCancel;
			okButton.OnClick += ClickedOK;
		}
		
		public delegate void MessageBoxCallback(bool doSomething);

		public void ClickedCancel()
		{
			// The callback runs before Hide, and is skipped when none was given.
			if(callbackFunction != null)
			{
				callbackFunction(false);  
			}

			Hide();
		}

		public void ClickedOK()
		{
			if(callbackFunction != null)
			{
				callbackFunction(true);  
			}

			Hide();
		}

		public void Show(string message, string okText = "OK", string closeText = "Close", 
			System.Action<bool> callbackFunction = null, int? width = null, int? height = null)
		{
			int newWidth = width ?? boxWidth;
			int newHeight = height ?? boxHeight;
			
			text.TextAreaWidth = newWidth*0.85f;
			text.SetText(message, fontSize, "center");

			// Minimum height is text + 40, plus button height + 20 when any button shows. With
			// text 60 and buttons 35 that is 155, so a 170 box stays 170.
			int okHeight = (int)text.TextHeight + 40 + ((okText == string.Empty && closeText == string.Empty) ? 0 : (int)okButton.Height +20);
			newHeight = Math.Max(okHeight, newHeight);

			background.Width = newWidth;
			background.Height = newHeight;

			DialogWidth = newWidth;
			DialogHeight = newHeight;

			// Splits the spare width into three equal gaps: (290 - 85 - 85) / 3 = 40, so OK is
			// placed at 40 and Cancel at 165.
			int okCancelPadding = (int)(newWidth - okButton.Width - cancelButton.Width) / 3;
			okButton.Y = newHeight - okButton.Height - 20;
			okButton.X =  okCancelPadding;
			cancelButton.Y = okButton.Y;
			cancelButton.X = okButton.X + okButton.Width + okCancelPadding;

			Active = true;
			this.callbackFunction = callbackFunction;
			parentClip.addChild(this);

			// Labels and font are applied again on each Show, because the labels can differ per
			// message.
			okButton.Init("Button_Green", okText, buttonFont);
			cancelButton.Init("Button_Red", closeText, buttonFont);

			float textSpace = 0.0f;
			enableHide = true;

			// With no buttons, enableHide becomes false and Hide is ignored until a message with
			// buttons is shown.
			if(okText == string.Empty && closeText == string.Empty)
			{
				removeChild(okButton);
				removeChild(cancelButton);
				// textSpace is the height in which the text is centred; it is the whole box when
				// there are no buttons.
				textSpace = newHeight;

				enableHide = false;
			}
			else if(okText == string.Empty)
			{
				removeChild(okButton);
				addChild(cancelButton);
				// A single button is centred horizontally.
				cancelButton.X = (int)((newWidth/2) - (cancelButton.Width/2));
				textSpace = cancelButton.Y;
			}
			else if(closeText == string.Empty)
			{
				removeChild(cancelButton);
				addChild(okButton);
				okButton.X = (int)((newWidth/2) - (okButton.Width/2));
				textSpace = okButton.Y;
			}
			else
			{
				addChild(okButton);
				addChild(cancelButton);
				okCancelPadding = (int)(newWidth - okButton.Width - cancelButton.Width) / 3;
				// With both buttons, they sit one and a half button heights above the bottom
				// instead of 20 px above it, e.g. 170 - 52.5 = 117.5.
				okButton.Y = newHeight - okButton.Height * 1.5f;
				okButton.X =  okCancelPadding;
				cancelButton.Y = okButton.Y;
				cancelButton.X = okButton.X + okButton.Width + okCancelPadding;

				textSpace = okButton.Y;
			}

			// The text area is centred horizontally, and the text is centred vertically within
			// textSpace.
			text.X = (newWidth - text.TextAreaWidth)/2 ;
			text.Y = (textSpace - text.TextHeight)/2;
			
			ShowDialog();
		}

		/// <summary>
		/// Ignored while a message without buttons is shown.
		/// </summary>
		public override void Hide (bool instant = false)
		{
			if(enableHide)
				base.Hide (instant);
		}
	}

	/// <summary>
	/// Same behaviour as MessageBox, with a bigger box, buttons and fonts.
	/// </summary>
	public class MessageBoxLarge : MessageBox
	{
		public MessageBoxLarge(Drawable parentClip):base(parentClip)
		{

		}

		protected override int boxWidth { get { return 435; } }
		protected override int boxHeight { get { return 255; } }
		protected override string fontSize { get { return "Verdana24"; } }
		protected override int buttonWidth { get { return 150; } }
		protected override int buttonHeight { get { return 50; } }
		protected override string buttonFont { get { return "Tiamat18"; } }
	}
}
