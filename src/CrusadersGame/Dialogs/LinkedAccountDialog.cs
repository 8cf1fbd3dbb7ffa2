/*
 * Dialog for linking player accounts: one side generates a link code to share, and an unlinked
 * user can paste a code from another account. Init must supply the controller before Show, since
 * Show, Hide, code generation and Update all read it. Show attaches the dialog, pauses any
 * tutorial, picks either the paste button or the see-links button with the already-linked note,
 * lays everything out and registers for updates. Update then refreshes the countdown text on each
 * tick. Generated codes arrive through ShowLinkCode, which swaps the generate button for the code
 * panel; a null code swaps it back.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs {
	class LinkedAccountDialog : Dialog {
		#region fields
		private string lastLinkCode;
		/// <summary>
		/// True while a code request or validation is in progress; OnGenerateCodeButtonPressed
		/// ignores presses while it is set, and ShowLinkCode or a rejected validation clears it.
		/// </summary>
		private bool waiting;
		private CrusadersGameController controller;

		//backgrounds
		private Drawable background = new Drawable("BGStandard");
		private Drawable titleBackground = new Drawable("InventoryItemBoxBG");
		private Drawable descriptionBackground = new Drawable("InventoryItemBoxBG");

		//buttons
		private DrawableButton closeButton = new DrawableButton("UI_CloseButton", "");
		private DrawableButton generateCodeButton = new DrawableButton("UI_GenericBlueButton", "");
		private DrawableButton pasteCodeButton = new DrawableButton("UI_GenericRedButton", "");
		private DrawableButton seeLinksButton = new DrawableButton("Button_SimpleGreen", "");

		// Link Code Panel
		private Drawable linkCodeBackground = new Drawable("InventoryItemBoxBG");

		//texts
		private Drawable titleText = new Drawable();
		private Drawable descriptionText = new Drawable();
		private Drawable infoText = new Drawable();
		private Drawable accountAlreadyLinkedText = new Drawable();
		private Drawable linkCodeTitleText = new Drawable();
		private Drawable codeText = new Drawable();
		private Drawable linkCodeTimeLeftText = new Drawable();
		private Drawable test = new Drawable();

		/// <summary>
		/// Filled in text-define order by PopulateLinkedAccountTexts. InitTexts takes the first
		/// three entries as title, description and info, so their order among keys beginning with
		/// "link" decides what each shows.
		/// </summary>
		private List<TextDef> linkedAccountsTexts = new List<TextDef>();
		#endregion fields

		#region constructor

		/// <summary>
		/// Only the base layers, the generate button and three texts are attached here; paste,
		/// see-links and the link-code panel are added or removed later by Show and ShowLinkCode.
		/// </summary>
		public LinkedAccountDialog(Drawable parentClip) : base(parentClip)
		{
			//set the backgrounds up
			addChild(background);
			addChild(titleBackground);
			addChild(descriptionBackground);
			addChild(closeButton);
			addChild(generateCodeButton);
			addChild(titleText);
			addChild(descriptionText);
			addChild(infoText);

			//set ninerects
			background.NineRect = new Rect(.49f, .79f, .5f, .8f);
			// The background covers 80% of the screen in each direction; Layout positions
			// everything relative to its width.
			background.Width = GameSettings.ScreenWidth * .8f;
			background.Height = GameSettings.ScreenHeight * .8f;

			titleBackground.NineRect = new Rect(.49f, .49f, .5f, .5f);
			// Title and description boxes are 75% of the screen width; Layout centres them inside
			// the background and sets their heights from the text.
			titleBackground.Width = GameSettings.ScreenWidth * .75f;
			
			descriptionBackground.NineRect = new Rect(.49f, .49f, .5f, .5f);
			descriptionBackground.Width = GameSettings.ScreenWidth * .75f;
			

			//setup buttons
			closeButton.MinimumClickRegionSize = 80;
			// Uses += so the handler adds to any existing OnClick rather than replacing it.
			closeButton.OnClick += OnCloseButtonClicked;

			//setup title
			titleText.SetTint(new Color(1f, .917f, 0));

			//setup description
			descriptionText.TextAreaWidth = descriptionBackground.Width * .8f;

			//setup info
			infoText.TextAreaWidth = background.Width * .9f;

			//setup the "already linked" text to the seelinks button
			accountAlreadyLinkedText.SetTint(new Color(1f, .917f, 0f));
			// Narrow wrap width so the note fits the right-hand column above the see-links button.
			accountAlreadyLinkedText.TextAreaWidth = 200;

			//setup the generate & paste buttons
			generateCodeButton.SetWidth(220);
			generateCodeButton.SetHeight(130);
			generateCodeButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("link_dialog_generate_code_button"),
						"Tiamat26", "left");
			generateCodeButton.OnClick += OnGenerateCodeButtonPressed;

			pasteCodeButton.SetWidth(220);
			pasteCodeButton.SetHeight(130);
			pasteCodeButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("link_dialog_paste_code_button"),
						"" + "Tiamat26", "left");
			pasteCodeButton.OnClick += OnPasteCodeButtonPressed;

			//setup the "see links" button
			seeLinksButton.SetButtonText(
				CrusadersGameDataSet.Instance.GetTextDefineByKey("link_account_see_links"), "Tiamat16", "left");
			seeLinksButton.SetWidth(100);
			seeLinksButton.OnClick += SeeLinksButtonPressed;

			//setup the linkcode panel
			linkCodeTitleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("link_dialog_link_your_code_prompt"), "Tiamat20", "left");
			linkCodeTitleText.SetTint(new Color(1f, .917f, 0));

			linkCodeBackground.NineRect = new Rect(.49f, .49f, .5f, .5f);

			// Must follow the text widths set above, because SetText wraps to TextAreaWidth.
			InitTexts();
		}

		#endregion constructor

		#region logic
		private void OnPasteCodeButtonPressed()
		{
			// The entered text, or null, is delivered to EnteredCode.
			GameDialogs.Instance.ShowSingleLineInputBox(
				CrusadersGameDataSet.Instance.GetTextDefineByKey("link_dialog_enter_link_code_prompt"),
				EnteredCode
				);
		}

		private void HideSingleLineInputBox()
		{
		}

		private void EnteredCode(string code)
		{
			// A null code returns without setting waiting or sending anything.
			if (code == null)
				return;

			waiting = true;

			// Removing before adding re-attaches the echo text without attaching it twice on a
			// second entry.
			removeChild(test);

			addChild(test);
			test.SetText(code, "Tiamat16", "left");

			// Save the current linking we are linking with (for retry)
			lastLinkCode = code;

			// The server reply arrives in ValidateCallback.
			ServerRequests.Instance.ValidateLinkCode(code, ValidateCallback);
		}

		private void ValidateCallback(Dictionary<string, object> details)
		{
			// When code_ok is false, waiting is cleared so another request can start, and the
			// server's message entry is shown in a message box.
			if (details["code_ok"] != null && (bool)details["code_ok"])
			{
			}
			else
			{
				waiting = false;
				GameDialogs.Instance.ShowPrettyMessageBox((string)details["message"], string.Empty, "OK");
			}
		}

		private void OnGenerateCodeButtonPressed()
		{
			// A press is ignored while another request is pending; the reply comes back through
			// ShowLinkCode, which clears the flag.
			if (waiting)
				return;
			waiting = true;

			controller.UserData.GetLinkCode(ShowLinkCode, true);
		}

		private void ShowLinkCode(string linkCode, int timeLeft)
		{
			// Cleared first so a null (expired) code also allows a new request.
			waiting = false;

			if (linkCode != null)
			{
				// Shows the code panel in the left column in place of the generate button.
				addChild(linkCodeBackground);
				addChild(linkCodeTitleText);
				addChild(codeText);
				addChild(linkCodeTimeLeftText);

				removeChild(generateCodeButton);

				codeText.SetText(linkCode, "Tiamat16", "left");
				codeText.X = generateCodeButton.X;
				codeText.Y = generateCodeButton.Y;

				linkCodeTimeLeftText.X = generateCodeButton.X;
				linkCodeTimeLeftText.Y = codeText.Y + codeText.TextHeight;

				// Centres the code inside the panel background that Layout sized from the prompt
				// text.
				codeText.X = linkCodeBackground.X + (linkCodeBackground.Width - codeText.TextWidth) / 2;
				codeText.Y = linkCodeBackground.Y + (linkCodeBackground.Height - codeText.TextHeight) / 2;

				// UpdateTimeLeft reads the remaining time from UserData rather than from the
				// timeLeft argument.
				UpdateTimeLeft();
			}
			else
			{ // Code has expired
				// On a null code the panel is removed and the generate button is restored, so the
				// user can request again.
				removeChild(codeText);
				removeChild(linkCodeTimeLeftText);
				removeChild(linkCodeBackground);
				removeChild(linkCodeTitleText);

				addChild(generateCodeButton);
			}
		}

		private void UpdateTimeLeft()
		{
			int timeLeft = controller.UserData.LinkCodeTimeLeft;

			linkCodeTimeLeftText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("link_dialog_valid_time_prefix") + " " + Utils.FormatTime(timeLeft, true, false),
				"Tiamat14", "left");

			// Centred under the left quarter of the background: with an 800 px background and 120
			// px of text, X = 200 - 60 = 140.
			linkCodeTimeLeftText.X = (background.Width / 4) - (linkCodeTimeLeftText.TextWidth/2);
			linkCodeTimeLeftText.Y = linkCodeBackground.Y + linkCodeBackground.Height + 10;
		}

		public void Init(CrusadersGameController controller)
		{
			// Has to run before Show; Show, Hide and Update dereference the controller.
			this.controller = controller;
		}

		private void SeeLinksButtonPressed()
		{
			GameDialogs.Instance.ShowLinkInfoDialog(controller.UserData);
		}

		private void OnCloseButtonClicked()
		{
			Hide();
		}

		private void InitTexts()
		{
			PopulateLinkedAccountTexts();

			// Relies on at least three matching defines having been found, taken in dataset order.
			titleText.SetText(linkedAccountsTexts[0].Contents, "Tiamat26", "left");
			descriptionText.SetText(linkedAccountsTexts[1].Contents, "Tiamat16", "center");
			infoText.SetText(linkedAccountsTexts[2].Contents, "Verdana12", "left");

			accountAlreadyLinkedText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("link_dialog_already_linked"), "Tiamat20", "center");
		}

		public void PopulateLinkedAccountTexts()
		{
			// Appends, without clearing first, every text define whose key begins with "link", in
			// dataset order.
			var allTextDefs = CrusadersGameDataSet.Instance.TextDefines;
			
			for (int i = 0; i < allTextDefs.Count; i++)
			{
				if (allTextDefs[i].Key.StartsWith("link"))
				{
					linkedAccountsTexts.Add(allTextDefs[i]);
				}
			}
		}

		public object AreaManager { get; private set; }

		#endregion logic

		#region dialog

		public void Show()
		{
			// Attaches to the parent clip on each Show before displaying.
			parentClip.addChild(this);

			// The tutorial is paused here and resumed in Hide, so the two must stay paired.
			if (controller.TutorialActive)
				controller.TutorialController.PauseForDialog();

			ShowDialog();

			// Paste is offered when the user ID equals the unlinked ID and no more than one
			// account is linked; otherwise the see-links button and already-linked note take its
			// place.
			if (GameSettings.UserID == GameSettings.UnlinkedUserID && controller.UserData.LinkedAccounts.Count <= 1)
			{
				addChild(pasteCodeButton);
				removeChild(seeLinksButton);
				removeChild(accountAlreadyLinkedText);
			}
			else
			{
				removeChild(pasteCodeButton);

				addChild(seeLinksButton);
				addChild(accountAlreadyLinkedText);
			}

			Layout();

			// Registration is what makes Update, and so the countdown refresh, run.
			DialogManager.Instance.AddDialogToUpdate(this);
		}

		public override void Hide(bool instant = false)
		{
			// Resumes the tutorial before the base hide, undoing the pause in Show.
			if (controller.TutorialActive)
				controller.TutorialController.ResumeAfterDialog();

			base.Hide(instant);
		}

		#endregion dialog

		#region layout

		/// <summary>
		/// Stacks the title, description and info from y 20 with 10 px gaps and 5 px inner padding.
		/// The generate column is centred at a quarter of the background width; paste,
		/// already-linked and see-links are centred at three quarters. With an 800 px background
		/// and 220 px buttons, generate sits at 90 and paste at 490.
		/// </summary>
		public void Layout()
		{
			int padding = 5;

			titleBackground.X = (background.Width - titleBackground.Width) / 2;
			titleBackground.Y = 20;
			// Each box's height is its text height plus 5 px of padding above and below.
			titleBackground.Height = titleText.TextHeight + (padding * 2);

			titleText.X = titleBackground.X + ((titleBackground.Width - titleText.TextWidth) / 2);
			titleText.Y = titleBackground.Y + ((titleBackground.Height - titleText.TextHeight) / 2);


			descriptionBackground.X = titleBackground.X;
			descriptionBackground.Y = (titleBackground.Y + titleBackground.Height) + 10;
			descriptionBackground.Height = descriptionText.TextHeight + (padding * 2);

			descriptionText.X = descriptionBackground.X + ((descriptionBackground.Width - descriptionText.TextWidth) / 2);
			descriptionText.Y = descriptionBackground.Y + ((descriptionBackground.Height - descriptionText.TextHeight) / 2);


			infoText.X = titleBackground.X;
			infoText.Y = descriptionBackground.Y + descriptionBackground.Height + 10;

			generateCodeButton.X = (background.Width / 4) - (generateCodeButton.Width / 2);
			// Paste sits on the same row, 20 px below the info text.
			generateCodeButton.Y = infoText.Y + infoText.TextHeight + 20;

			pasteCodeButton.X = ((background.Width / 4) * 3) - (pasteCodeButton.Width / 2);
			pasteCodeButton.Y = infoText.Y + infoText.TextHeight + 20;

			accountAlreadyLinkedText.X = ((background.Width / 4) * 3) - (accountAlreadyLinkedText.TextWidth / 2);
			accountAlreadyLinkedText.Y = generateCodeButton.Y + 10;

			seeLinksButton.X = ((background.Width / 4) * 3) - (seeLinksButton.Width / 2);
			seeLinksButton.Y = accountAlreadyLinkedText.Y + accountAlreadyLinkedText.TextHeight + 10;

			// The close button sits 15 px in from the background's right edge and 12 px down from
			// its top.
			closeButton.X = background.X + background.Width - closeButton.Width - 15;
			closeButton.Y = background.Y + 12;
			
			// Link Code Panel
			linkCodeTitleText.X = (background.Width / 4) - (linkCodeTitleText.TextWidth / 2);
			linkCodeTitleText.Y = generateCodeButton.Y + 10;

			// The code panel's background takes the prompt's size and sits 10 px under it in the
			// left column.
			linkCodeBackground.Width = linkCodeTitleText.TextWidth;
			linkCodeBackground.Height = linkCodeTitleText.TextHeight;
			linkCodeBackground.X = (background.Width / 4) - (linkCodeBackground.Width / 2);
			linkCodeBackground.Y = linkCodeTitleText.Y + linkCodeTitleText.TextHeight + 10;

			codeText.X = linkCodeBackground.X + (linkCodeBackground.Width - codeText.TextWidth) / 2;
			codeText.Y = linkCodeBackground.Y + (linkCodeBackground.Height - codeText.TextHeight) / 2;

			linkCodeTimeLeftText.X = (background.Width / 4) - (linkCodeTimeLeftText.TextWidth / 2);
			linkCodeTimeLeftText.Y = linkCodeBackground.Y + linkCodeBackground.Height + 10;
		}
		
		#endregion layout

		public override void Update(float timeElapsed)
		{
			// Rewrites the countdown on every update tick, whether or not the code panel is
			// currently attached.
			UpdateTimeLeft();
		}
	}
}
