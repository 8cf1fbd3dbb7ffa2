/*
 * Offers a DPS buff in exchange for watching a rewarded video and shows how long the current DPS
 * ad buff has left. Accepting hides the dialog and asks IncentivizedAdsManager for a video,
 * passing VideoComplete, which creates the buff and records the ad. While the dialog updates, the
 * countdown text is refreshed about once a second from the buff handler. Show refreshes the text
 * before Layout so the text heights used for stacking are current.
 */
using System;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using UnityEngine;

namespace CrusadersGame.Dialogs
{
	class BuffUpDialog : Dialog
	{
		Drawable title;

		private Drawable background = new Drawable("UIPhone_TitledBackground");
		private DrawableButton buffButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
		private DrawableButton closeButton = new DrawableButton("UIPhone_GenericRedButton", string.Empty);
		private Drawable desc = new Drawable();
		private Drawable note = new Drawable();
		private Drawable remainingTime = new Drawable();
		private Drawable buffIcon = new Drawable("UIPhone_BuffButton");
		/// <summary>
		/// Seconds until the next countdown refresh; Update counts it down and UpdateCountdown
		/// resets it to 1.
		/// </summary>
		float countdownUpdate = 1;


		public BuffUpDialog(Drawable parentClip) : base(parentClip)
		{
			DialogWidth = 400;
			DialogHeight = 260;

			title = new Drawable();
			title.Tint = Color.yellow;
			title.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_me_up_title"), "Tiamat36", "left");

			addChild(background);
			addChild(title);
			addChild(closeButton);
			addChild(buffButton);
			addChild(desc);
			addChild(note);
			addChild(remainingTime);
			addChild(buffIcon);

			desc.TextAreaWidth = DialogWidth - 60;
			desc.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_me_up_desc"), "Tiamat16", "center");
			note.TextAreaWidth = DialogWidth - 60;
			note.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_me_up_note"), "Verdana14", "center");
			remainingTime.TextAreaWidth = DialogWidth - 60;
			// This text stays until UpdateCountdown finds an active DPS ad buff.
			remainingTime.SetText("00:00:00 " + CrusadersGameDataSet.Instance.GetTextDefineByKey("remaining_text"), "Tiamat16", "center");
			
			closeButton.MatchTextSize = false;
			closeButton.SetWidth(120);
			buffButton.MatchTextSize = false;
			buffButton.SetWidth(120);
			buffButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("yes_please_button"), "Tiamat14", "left");
			closeButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("no_thanks_button"), "Tiamat14", "left");

			background.NineRect = new Rect(0.49f, 0.79f, 0.5f, 0.80f);

			closeButton.OnClick = OnCloseButtonClicked;
			buffButton.OnClick = BuffButtonClicked;

			ClickBackgroundToClose = true;
		}

		private void BuffButtonClicked()
		{
			Hide();
			IncentivizedAdsManager.Instance.WatchAvailableVideo(VideoComplete, "Buff: DPS Ad Buff");
		}

		private void VideoComplete()
		{
			CrusadersGame.User.UserData.Instance.BuffHandler.CreateDPSAdBuff();
			CrusadersGame.User.UserData.Instance.AdWatched();
		}

		private void OnCloseButtonClicked()
		{
			Hide();
		}

		public void Show()
		{
			UpdateCountdown();
			Layout();
			ShowDialog();
		}

		public override void Update(float timeElapsed) {
			base.Update(timeElapsed);
			countdownUpdate -= timeElapsed;

			// The refresh fires once the timer drops below zero, so with whole frame steps it
			// lands slightly over a second apart.
			if (countdownUpdate < 0) {
				UpdateCountdown();
			}
		}

		/// <summary>
		/// When no DPS ad buff exists, the previous text is left unchanged.
		/// </summary>
		public void UpdateCountdown() {
			countdownUpdate = 1;
			BuffDef def = CrusadersGame.User.UserData.Instance.BuffHandler.GetDPSAdBuff();
			if (def != null) {
				string time = UnityGameEngine.Utilities.Utils.FormatCountdown(def.RemainingTime, true);
				remainingTime.SetText(time + " " + CrusadersGameDataSet.Instance.GetTextDefineByKey("remaining_text"), "Tiamat16", "center");
			}
		}

		public override void Hide(bool instant = false)
		{
			base.Hide(instant);
		}

		/// <summary>
		/// Stacks title, description, note and countdown from the top. The description sits 60 px
		/// below the title's top and the rest follow with 10 px gaps. Each text block is centred,
		/// giving its 340 px area an X of 30 in the 400 px dialog.
		/// </summary>
		public void Layout()
		{
			background.Width = DialogWidth;
			background.Height = DialogHeight;

			title.X = (background.Width - Math.Max(title.Width, title.TextWidth)) / 2;
			title.Y = 10;

			desc.X = (DialogWidth - desc.TextAreaWidth) / 2;
			desc.Y = title.Y + 60;
			note.X = (DialogWidth - note.TextAreaWidth) / 2;
			note.Y = desc.Y + desc.TextHeight + 10;
			remainingTime.X = (DialogWidth - remainingTime.TextAreaWidth) / 2;
			remainingTime.Y = note.Y + note.TextHeight + 10;

			// The two 120 px buttons plus padding span 250 px, so offset (400 - 250) / 2 = 75 puts
			// them at X 75 and 205, 60 px above the bottom.
			int padding = 10;
			int buttonWidth = (int)(buffButton.Width + closeButton.Width + padding);
			int offset = (DialogWidth - buttonWidth) / 2;

			buffButton.X = offset;
			closeButton.X = offset + buffButton.Width + padding;
			buffButton.Y = DialogHeight - 60;
			closeButton.Y = buffButton.Y;

			// Centres the icon on the dialog's left edge, with half of it outside the dialog.
			buffIcon.X = -buffIcon.Width / 2;
			buffIcon.Y = 80;
		}
	}
}
