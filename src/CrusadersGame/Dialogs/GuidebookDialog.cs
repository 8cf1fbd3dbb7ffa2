/*
 * Presents a guidebook menu: a title, a description and a column of equally sized topic buttons.
 * Each button closes the menu and opens a message box that shows the matching help text. A
 * button's list index, its GuideBookDialogs value and its position among the text defines whose
 * keys start with "help" all have to line up, because the index picks both the heading and the
 * body. The message box gets a callback that reopens this menu when it is dismissed with true.
 * Layout sizes the dialog from the measured description and centres it on screen, and it runs
 * again after resolution changes.
 */
using System.Collections.Generic;
using UnityGameEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using System;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs
{
	class GuidebookDialog : Dialog
	{
		private Drawable background = new Drawable("BGStandard");
		private Drawable title = new Drawable();
		private Drawable text = new Drawable();
		private DrawableButton close = new DrawableButton("UI_CloseButton", string.Empty);
		private DrawableButton damageButton = new DrawableButton("UI_GenericBlueButton", "Damage");
		private DrawableButton formationButton = new DrawableButton("UI_GenericBlueButton", "Formation");
		private DrawableButton progressionButton = new DrawableButton("UI_GenericBlueButton", "Progression");
		private DrawableButton lootButton = new DrawableButton("UI_GenericBlueButton", "Loot");
		private DrawableButton softResetsButton = new DrawableButton("UI_GenericBlueButton", "Soft Resets");
		private DrawableButton hotkeysButton = new DrawableButton("UI_GenericBlueButton", "Hotkeys");
		private DrawableButton enchantmentPointsButton = new DrawableButton("UI_GenericBlueButton", "Enchantment Points");
		/// <summary>
		/// List order sets both the vertical order on screen and the index passed to
		/// OpenMessageBox.
		/// </summary>
		private List<DrawableButton> guideBookButtons = new List<DrawableButton>();

		/// <summary>
		/// Filled once in the constructor with every text define whose key starts with "help", kept
		/// in data-set order.
		/// </summary>
		List<TextDef> guidebookDefs = new List<TextDef>();

		public GuidebookDialog(Drawable parentClip) : base(parentClip)
		{
			name = "Guidebook Dialog";
			background.NineRect = new UnityEngine.Rect(0.4f, 0.4f, 0.6f, 0.6f);

			guideBookButtons.Add(damageButton);
			guideBookButtons.Add(formationButton);
			guideBookButtons.Add(progressionButton);
			guideBookButtons.Add(lootButton);
			guideBookButtons.Add(softResetsButton);
			guideBookButtons.Add(hotkeysButton);
			guideBookButtons.Add(enchantmentPointsButton);

			addChild(background);
			addChild(title);
			addChild(text);

			addChild(close);

			// Adding onclick delegates to all the guidebookbuttons
			for (int i = 0; i < guideBookButtons.Count; i++)
			{
				addChild(guideBookButtons[i]);
				// Going through a helper method gives each lambda its own copy of the index. A
				// lambda written directly in this loop would capture the shared loop variable
				// instead.
				AddButtonClickClosure(guideBookButtons[i], i);
			}

			close.OnClick += CloseClicked;
			PopulateGuidebookDefs();
		}

		private void AddButtonClickClosure(DrawableButton button, int buttonIndex)
		{
			button.OnClick = () => ButtonClicked(button, buttonIndex); //when clicked call button clicked
		}

		private void ButtonClicked(DrawableButton button, int buttonIndex)
		{
			//Messagebox popup here
			OpenMessageBox((GuideBookDialogs)buttonIndex);
		}

		private void OpenMessageBox(GuideBookDialogs button)
		{
			CloseClicked();

			// The enum value is used directly as a list index, so the help defines must be in the
			// same order as the enum.
			string dialogFlavorText = guidebookDefs[(int)button].Contents;
			// Enum names become headings by turning underscores into spaces, so Soft_Resets shows
			// as "Soft Resets".
			string dialogTitle = (button + string.Empty).Replace("_", " ");
			dialogFlavorText = dialogFlavorText.Replace("\t", " ");
			// ShowMainGuidebookDialog reopens this menu only when it is called with true.
			GameDialogs.Instance.ShowGuidebookMessageBox(dialogTitle, dialogFlavorText, "Continue", ShowMainGuidebookDialog);
		}

		public void CloseClicked()
		{
			Hide(false);
		}

		public void Show()
		{
			Active = true;
			// Re-attaches itself to the parent clip because Hide may have detached it.
			parentClip.addChild(this);

			title.SetTint(255, 232, 66);
			title.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("guidebook_dialog_title"), "Tiamat19", "left", 1.0f);
			text.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("guidebook_dialog_desc"), "Tiamat14", "left", 1.0f);

			Layout();
			ShowDialog(null);

			DialogManager.Instance.AddDialogToUpdate(this);
		}

		public override void ResolutionChanged(int width, int height)
		{
			base.ResolutionChanged(width, height);
			Layout();
		}

		public void Layout()
		{
			int halfWidth = GameSettings.ScreenWidth / 2;
			int halfHeight = GameSettings.ScreenHeight / 2;
			int horizontalBuffer = 20;
			int verticalBuffer = 10;
			float maxButtonWidth = 0;

			// Width follows the rendered description plus 80 px, so a 400 px description gives a
			// 480 px dialog.
			DialogWidth = (int)text.TextWidth + horizontalBuffer * 4;

			close.X = DialogWidth - close.Width * 3 / 2;
			close.Y = close.Height / 2;
			title.X = (DialogWidth - title.GetSprite().TextDimensions.x) / 2;
			title.Y = verticalBuffer;
			text.X = (DialogWidth - text.GetSprite().TextDimensions.x) / 2;
			text.Y = title.Y + title.TextHeight;

			// Every button is widened to the widest label so the column lines up.
			foreach (DrawableButton db in guideBookButtons)
			{
				maxButtonWidth = Math.Max(maxButtonWidth, db.Width);
			}

			for (int i = 0; i < guideBookButtons.Count; i++)
			{
				guideBookButtons[i].SetWidth((int)maxButtonWidth);
				guideBookButtons[i].X = DialogWidth / 2 - guideBookButtons[i].Width/2;
				// Buttons stack below the description, each one a button height plus 10 px further
				// down.
				guideBookButtons[i].Y = (guideBookButtons[i].Height + verticalBuffer) * i + (text.Y + text.TextHeight + verticalBuffer);
			}

			// Height ends 20 px below the last button in the list.
			DialogHeight = (int)(enchantmentPointsButton.Y + enchantmentPointsButton.Height + verticalBuffer*2);

			background.Width = DialogWidth;
			background.Height = DialogHeight;

			X = halfWidth - DialogWidth / 2;
			Y = halfHeight - DialogHeight / 2;
		}
		
		public override void Update(float timeElapsed)
		{
			base.Update(timeElapsed);
		}

		public void PopulateGuidebookDefs()
		{
			List<TextDef> textDefsList = CrusadersGameDataSet.Instance.TextDefines;

			for (int i = 0; i < textDefsList.Count; i++)
			{
				if (textDefsList[i].Key.StartsWith("help"))
				{
					guidebookDefs.Add(textDefsList[i]);
				}
			}
		}

		/// <summary>
		/// Values must match the order of guideBookButtons and of the help text defines.
		/// </summary>
		public enum GuideBookDialogs
		{
			Damage = 0,
			Formation,
			Progression,
			Loot,
			Soft_Resets,
			Hotkeys,
			Enchantment_Points
		}

		protected void ShowMainGuidebookDialog(bool show)
		{
			if(show)
			{
				Show();
			}
		}
	}
}
