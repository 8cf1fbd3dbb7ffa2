/*
 * Shows a reusable modal with body text, an optional title box and icon, and one or two response
 * buttons, each wired to an optional callback. Show rebuilds the content, measures the total
 * height, picks an optional expanding transition and then calls Layout to place everything. A show
 * counter is shared by Show, both click handlers and the auto-confirm timer. A timer started by
 * one Show can therefore never confirm a later Show, or a show the user has already answered.
 */
using System;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
	public class GenericConfirmationDialog : Dialog
	{

		// Handling for confirm/cancel actions in the dialog.
		private System.Action OnAccept;
		/// <summary>
		/// Callbacks are replaced on every Show, so a callback left over from an earlier show is
		/// never invoked.
		/// </summary>
		private System.Action OnCancel;

		// Assets for the dialog.
		protected Drawable background = new Drawable("BGStandard");
		protected Drawable titleBox = new Drawable("BGStandard");
		protected DropShadowText title = new DropShadowText();
		private DrawableButton closeButton = new DrawableButton("UI_CloseButton", string.Empty);
		private GenericDialogBackground.FlairContainer borderFlair = new GenericDialogBackground.FlairContainer(); // Dialogue nice border

		// Components for the modal.
		protected UniformScaledGraphic icon = new UniformScaledGraphic();
		protected Drawable text = new Drawable();
		protected ResponseButtonsHolder responseButtons = new ResponseButtonsHolder("Yes", "Cancel", "Tiamat18");

		// Timer for auto dismiss
		private SimpleTimer dismissTimer = new SimpleTimer();
		/// <summary>
		/// Bumped by every Show and every click. A pending auto-confirm only acts if the value is
		/// unchanged since the Show that armed it.
		/// </summary>
		private int showCount = 0;

		// Helpful integer values.
		private int iconSize = 64;
		private int FixedWidth = 380;
		/// <summary>
		/// Base height that is added to the measured title, text, button and icon heights in Show.
		/// </summary>
		private int FixedHeight = 80;  // Includes y padding for default response button label.
		private int yStart = 20;

		public GenericConfirmationDialog(Drawable parentClip) : base(parentClip)
		{
			background.NineRect = Drawable.DefaultNineRect;
			titleBox.NineRect = Drawable.DefaultNineRect;

			borderFlair.Init();
			titleBox.addChild(title);
			addChild(background);
			addChild(borderFlair);
			addChild(text);
			addChild(responseButtons);

			closeButton.MinimumClickRegionSize = 80;

			responseButtons.AcceptButton.OnClick = ClickedConfirm;
			responseButtons.RefuseButton.OnClick = ClickedCancel;
			text.TextAreaWidth = FixedWidth * 0.75f;
			responseButtons.Layout(FixedWidth);
		}

		private void ClickedCancel()
		{
			// Incrementing before the callback runs means any auto-confirm timer still pending for
			// this show will find a stale count and do nothing.
			showCount++;
			if (OnCancel != null) OnCancel();

			Hide(false);
		}

		private void ClickedConfirm()
		{ 
			showCount++;
			if (OnAccept != null) OnAccept();

			Hide(false);
		}

		public void Show(string bodyText,
						 string titleText = "",
						 string yesText = "Ok",
						 string noText = "",
						 string iconGraphicName = "",
						 int? startX = null,
						 int? startY = null,
						 System.Action confirmCallback = null,
						 System.Action cancelCallback = null,
						 Color? highlightColor = null,
						 float? autoConfirmTime = null)
		{
			// Set the callbacks.
			int thisShow = ++showCount;
			OnAccept = confirmCallback;
			OnCancel = cancelCallback;

			// Set the text.
			if (highlightColor != null)
			{
				text.SetTextWithHighlightFormating(bodyText, (Color)highlightColor, "Tiamat18", "center", 1.0f);
			}
			else
			{
				text.SetText(bodyText, "Tiamat18", "center", 1.0f);
			}

			// Reposition and / or resize the contents.
			removeChild(titleBox);
			if (titleText != string.Empty)
			{
				// Index 1 places the title box just above the background.
				addChildAt(titleBox, 1);
				titleBox.Width = FixedWidth / 2;
				titleBox.Height = 50.0f;
				titleBox.X = (FixedWidth - titleBox.Width) / 2.0f;
				titleBox.Y = -titleBox.Height / 2;

				title.TextAreaWidth = titleBox.Width;
				title.SetText(titleText, "Tiamat22", "center", 1.0f);
				// Steps the title font down from 22 through 20 and 18 to 16 until the text fits in
				// three quarters of the 50 px box (37.5 px). If it is still too tall at 16, it is
				// left at that size.
				if (title.TextHeight > (3.0f * titleBox.Height) / 4.0f)
				{
					title.SetText(titleText, "Tiamat20", "center", 1.0f);
				}
				if (title.TextHeight > (3.0f * titleBox.Height) / 4.0f)
				{
					title.SetText(titleText, "Tiamat18", "center", 1.0f);
				}
				if (title.TextHeight > (3.0f * titleBox.Height) / 4.0f)
				{
					title.SetText(titleText, "Tiamat16", "center", 1.0f);
				}

				title.Y = (titleBox.Height - title.TextHeight) / 2.0f;
			}
			removeChild(icon);
			if (!iconGraphicName.Equals(string.Empty))
			{
				icon.SetGraphicByName(iconGraphicName);
				icon.SetSize(iconSize, iconSize, 1.0f, false);
				addChild(icon);
			}
			responseButtons.UpdateTexts(yesText, noText);
			responseButtons.Layout(FixedWidth);

			// Example: no icon, a 40 px title, 40 px buttons and 60 px of text give 80 + 140 =
			// 220.
			int fullHeight = FixedHeight + (int)(title.Height + responseButtons.Height + text.TextHeight + (iconGraphicName.Equals(string.Empty) ? 0 : iconSize));

			// Transition in from the provided coordinates if given
			if (startX.HasValue && startY.HasValue)
			{
				dt = new DialogTransitionerExpand(this);
				((DialogTransitionerExpand)dt).SetValues(startX.Value, startY.Value,
														(GameSettings.ScreenWidth - FixedWidth) / 2,
														(GameSettings.ScreenHeight - fullHeight) / 2, false);
			}

			background.Width = FixedWidth;
			background.Height = fullHeight;
			DialogWidth = FixedWidth;
			DialogHeight = fullHeight;
			Layout(FixedWidth, fullHeight);
			ShowDialog();

			if (autoConfirmTime != null)
			{
				// The closure compares against this show's number, so it confirms only if nothing
				// has happened since this Show.
				dismissTimer.Start((float)autoConfirmTime, () => { if (thisShow == showCount) ClickedConfirm(); });
			}
		}

		private void Layout(int width, int height)
		{
			borderFlair.TopLeft.X = borderFlair.BottomLeft.X = -9;
			borderFlair.TopRight.X = borderFlair.BottomRight.X = width + 9;
			borderFlair.TopLeft.Y = borderFlair.TopRight.Y = -10;
			borderFlair.BottomLeft.Y = borderFlair.BottomRight.Y = height - 31;

			closeButton.X = width - closeButton.Width - 3.0f;
			closeButton.Y = 3.0f;

			// Places the buttons so that half a button height of space is left below them.
			responseButtons.Y = height - (3.0f * responseButtons.Height / 2.0f);

			icon.X = (width - iconSize) / 2;
			icon.Y = !titleBox.HasParent ? yStart : (titleBox.Y + titleBox.Height + yStart);

			// Content above the body text ends at the icon's bottom if there is an icon, otherwise
			// at the title box's bottom, otherwise at yStart. The text is then centred vertically
			// between that point and the top of the buttons.
			float afterIconY = (!icon.HasParent) ? (!titleBox.HasParent ? yStart : (titleBox.Y + titleBox.Height)) : (icon.Y + icon.Height);
			text.Y = afterIconY + (responseButtons.Y - afterIconY - text.TextHeight) / 2.0f;

			text.X = (width - text.TextAreaWidth) / 2.0f;
		}
	}
}
