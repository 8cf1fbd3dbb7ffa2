/*
 * Shows a fixed 920×655 achievements dialog with four filter tabs above a scrolling list owned by
 * a NewAchievementsPanel, and a red footer strip with the completion count and bonus text. Init
 * must run before Show: it creates the panel, moves the panel's scroll bar into this dialog, sizes
 * the panel and list items, and replays the active tab's click handler. Each tab handler refills
 * the panel with its filter, calls ReInit to lay out and scroll to the top, then SetTabs marks the
 * tab. The panel calls back into ReInit and UpdateTexts, and on console the bumpers and sticks
 * switch tabs by moving gamepad selection and pressing A.
 */
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using System;
using CrusadersGame.GameUtils;
using System.Collections.Generic;

using CrusadersGame.GameScreen.UIComponents;
using UnityGameEngine.Utilities;
using UnityGameEngine.GamePad;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Dialogs.Achievements
{
	internal class AchievementsDialog : Dialog
	{
		/// <summary>
		/// Static, so every instance shares it; Show sets it and Hide clears it.
		/// </summary>
		public static bool IsOpen = false;

		GenericDialogBackground background;
		NewAchievementsPanel achievementsPanel;

		/// <summary>
		/// Top of the list area, fixed in the constructor as half the title box height plus the tab
		/// height plus 10: for a 60 px title box and 40 px tabs it is 30 + 40 + 10 = 80.
		/// </summary>
		readonly int StartY;

		private readonly int FixedWidth = 920;
		private readonly int FixedHeight = 655;
		private readonly int PanelPadding = 20;
		/// <summary>
		/// Horizontal inset of the achievements panel inside panelBackground; it is also subtracted
		/// when sizing list items and the panel width.
		/// </summary>
		private int panelOffset = 12;

		private CrusadersGameController controller;
		private Drawable panelBackground = new Drawable(GraphicsAssetStrings.ContainerBox2);
		private ScrollBar panelScroll;

		Drawable scrollbackground = new Drawable(GraphicsAssetStrings.ContainerBox2);

		DrawableButton showAll = new DrawableButton(GraphicsAssetStrings.UI_Tab);
		DrawableButton showEarned = new DrawableButton(GraphicsAssetStrings.UI_Tab);
		DrawableButton showInProgress = new DrawableButton(GraphicsAssetStrings.UI_Tab);
		DrawableButton showEvent = new DrawableButton(GraphicsAssetStrings.UI_Tab);

		DropShadowText showAllText = new DropShadowText();
		DropShadowText showEarnedText = new DropShadowText();
		DropShadowText showInProgressText = new DropShadowText();
		DropShadowText showEventText = new DropShadowText();

		Drawable gradient = new Drawable();

		DropShadowText completedText = new DropShadowText(0.8f);
		DropShadowText bonusText = new DropShadowText(0.8f);

		/// <summary>
		/// Kept across Init calls, so reopening the dialog restores the last chosen filter.
		/// </summary>
		AchievementsDialog.TabType ActiveTab;
		string tabFont = "Tiamat12";
		float TabHeight;

		/// <summary>
		/// Inner panel size that ReInit hands to achievementsPanel.Layout; both values stay 0 until
		/// the end of the first Init.
		/// </summary>
		int panelWidth, panelHeight;
		List<DrawableButton> tabs = new List<DrawableButton>();

		/// <summary>
		/// Run by OnCloseButtonClicked after Hide; may be null.
		/// </summary>
		private Action OnCloseCallback;

		private enum TabType
		{
			All,
			Earned,
			Ongoing,
			Event,
		}

		private ConsoleButton leftBump = new ConsoleButton();
		private ConsoleButton rightBump = new ConsoleButton();

		public AchievementsDialog(Drawable parentClip) : base(parentClip)
		{
			background = new GenericDialogBackground(CrusadersGameDataSet.Instance.GetTextDefineByKey("achievement_dialog_title"), FixedWidth, FixedHeight, OnCloseButtonClicked, hasClose: false);
			panelBackground.NineRect = Drawable.DefaultNineRect;
			scrollbackground.NineRect = Drawable.DefaultNineRect;

			addChild(background);
			addChild(panelBackground);
			addChild(scrollbackground);

			addChild(gradient);

			addChild(completedText);
			addChild(bonusText);

			// Decorations
			addChild(background.borderFlair.BottomLeft);
			addChild(background.borderFlair.BottomRight);

			tabs.Add(showAll);
			tabs.Add(showEarned);
			tabs.Add(showInProgress);
			tabs.Add(showEvent);

			// Tabs are 100 wide, or 120 on console so they fit the larger Tiamat18 font chosen
			// below.
			foreach (DrawableButton b in tabs)
			{
				b.SetWidth(100);
				if (GameSettings.IsConsole)
				{
					b.SetWidth(120);
				}
				b.ConstrainText = true;
				b.MatchTextSize = false;
				b.ShowClickHighlight = false;
				b.MinimumClickRegionSize = 80;
				addChild(b);
			}

			// Captured before SetTabs enlarges the active tab, so this is the unselected height
			// used everywhere else.
			TabHeight = showAll.Height;

			// Buttons
			showAll.MatchTextSize = false;
			showEarned.MatchTextSize = false;
			showInProgress.MatchTextSize = false;

			if (GameSettings.IsConsole)
			{
				tabFont = "Tiamat18";
			}

			// All four labels use the first tab's width, which works because every tab was given
			// the same width above.
			showAllText.TextAreaWidth = showEarnedText.TextAreaWidth = showInProgressText.TextAreaWidth = showEventText.TextAreaWidth = showAll.Width * 0.95f;

			showAllText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("achievement_category_all"), tabFont);
			showEarnedText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("achievement_category_earned"), tabFont);
			showInProgressText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("achievement_category_in_progress"), tabFont);
			showEventText.SetText("Events", tabFont);

			showAll.addChild(showAllText);
			showEarned.addChild(showEarnedText);
			showInProgress.addChild(showInProgressText);
			showEvent.addChild(showEventText);

			// Centres the 95% text area inside the tab: for a 100 wide tab, X = (100 - 95) / 2 =
			// 2.5.
			showEventText.X = showInProgressText.X = showEarnedText.X = showAllText.X = (showAll.Width - showAllText.TextAreaWidth)/2;

			showAllText.Y = (TabHeight - showAllText.TextHeight)/2;
			showEarnedText.Y = (TabHeight - showEarnedText.TextHeight)/2;
			showInProgressText.Y = (TabHeight - showInProgressText.TextHeight)/2;
			showEventText.Y = (TabHeight - showEventText.TextHeight) / 2;

			showAll.OnClick = OnShowAllAchievementsClicked;
			showEarned.OnClick = OnShowEarnedAchievementsClicked;
			showInProgress.OnClick = OnShowInProgressAchievementsClicked;
			showEvent.OnClick = OnShowEventAchievementsClicked;

			// Default selection; Init later replays whichever tab ActiveTab holds.
			SetTabs(TabType.All);

			StartY = (int)background.TitleBoxHeight / 2 + (int)TabHeight + 10;
			ClickBackgroundToClose = true;

			// On console, the bottom corner decorations are replaced by bumper prompts and an
			// empty bottom context menu.
			if (GameSettings.IsConsole)
			{
				removeChild(background.borderFlair.BottomLeft);
				removeChild(background.borderFlair.BottomRight);

				leftBump.Init(new ConsoleButtonData(GamepadButton.LeftBump));
				addChild(leftBump);

				rightBump.Init(new ConsoleButtonData(GamepadButton.RightBump));
				addChild(rightBump);

				SetBottomContextMenu(new ConsoleButtonData[0], true);
				addChild(bottomContextMenu);
			}
		}

		/// <summary>
		/// Marks a tab as active. Every tab is reset to TabHeight and enabled, then the chosen one
		/// is made 5 px taller and disabled. Clicking it again therefore does nothing, and
		/// GetDefaultGamepadElement can find it as the only disabled tab. Unknown values fall back
		/// to the All tab.
		/// </summary>
		private void SetTabs(TabType type)
		{
			ActiveTab = type;

            DrawableButton showTab;
            switch (type)
            {
                case AchievementsDialog.TabType.Earned:
                    showTab = showEarned;
                    break;
                case AchievementsDialog.TabType.Ongoing:
                    showTab = showInProgress;
                    break;
                case AchievementsDialog.TabType.Event:
                    showTab = showEvent;
                    break;
                default:
                    showTab = showAll;
                    break;
            }

            foreach (DrawableButton b in tabs)
			{
				b.SetHeight((int)TabHeight);
				b.Enabled = true;
			}

			showTab.SetHeight((int)TabHeight + 5);
			showTab.Enabled = false;
		}

		/// <summary>
		/// The four tab handlers share one pattern: they do nothing until Init has created the
		/// panel, then refill it with the tab's filter, re-lay out and scroll to the top, and only
		/// then update the tab visuals.
		/// </summary>
		void OnShowAllAchievementsClicked()
		{
			if (achievementsPanel == null)
			{
				return;
			}
			achievementsPanel.Init(controller, NewAchievementsPanel.Showing.All);
			ReInit();
			SetTabs(TabType.All);
		}

		void OnShowEarnedAchievementsClicked()
		{
			if (achievementsPanel == null)
			{
				return;
			}
			achievementsPanel.Init(controller, NewAchievementsPanel.Showing.Unlocked);
			ReInit();
			SetTabs(TabType.Earned);
		}
	
		void OnShowInProgressAchievementsClicked()
		{
			if (achievementsPanel == null)
			{
				return;
			}
			achievementsPanel.Init(controller, NewAchievementsPanel.Showing.Locked);
			ReInit();
			SetTabs(TabType.Ongoing);
		}

		void OnShowEventAchievementsClicked()
		{
			if (achievementsPanel == null)
			{
				return;
			}
			achievementsPanel.Init(controller, NewAchievementsPanel.Showing.Events);
			ReInit();
			SetTabs(TabType.Event);
		}

		void OnCloseButtonClicked()
		{
			Hide();
			if (OnCloseCallback != null)
			{
				OnCloseCallback();
			}
		}

		/// <summary>
		/// Clears the shared IsOpen flag before the base dialog starts hiding.
		/// </summary>
		public override void Hide(bool instant = false)
		{			
			IsOpen = false;
            base.Hide(instant);			
		}

		/// <summary>
		/// Hides the panel only once the hide finishes; achievementsPanel must exist, so Init has
		/// to have run.
		/// </summary>
		public override void FinishHide()
		{
			this.achievementsPanel.Hide();
			base.FinishHide();
		}

		/// <summary>
		/// Prepares the dialog and must precede Show. The panel is created only on the first call
		/// and reused afterwards. Its scroll bar is re-parented into this dialog on every call so
		/// it sits in its own background strip at the panel's right edge.
		/// </summary>
		public void Init(CrusadersGameController controller, Action OnCloseCallback = null)
		{
			this.OnCloseCallback = OnCloseCallback;
			this.controller = controller;

			if (achievementsPanel == null)
			{
				achievementsPanel = new NewAchievementsPanel(ReInit, UpdateTexts);
			}
			panelScroll = achievementsPanel.ScrollBar;
			panelScroll.RemoveFromParent();
			addChild(panelScroll);

			// This local height shadows the field: the list area runs from StartY down to 25 px
			// above the background's bottom padding.
			int panelHeight = (int)background.BackgroundHeight - StartY - PanelPadding - 25;
			panelBackground.Width = FixedWidth - 2 * PanelPadding;
			panelBackground.Height = panelHeight;

			scrollbackground.Height = panelBackground.Height;
			scrollbackground.Width = panelScroll.Width + 8f;

			panelScroll.SetHeight((int)scrollbackground.Height, 0, 0);

			// List item size comes from the panel. With a 920 wide dialog the panel is 880 wide,
			// so each item is 880 / 2 - 5 * 12 / 2 = 410 wide and 23% of the panel height tall.
			// AchievementsListItem's constructor reads these statics.
			int panelID = (int)panelBackground.Width / 2 - 5 * panelOffset / 2;
			int panelIH = (int)(panelBackground.Height * 0.23f);
			AchievementsListItem.FixedWidth = panelID;
			AchievementsListItem.FixedHeight = panelIH;

			// Selects the tab and populates the scroll panel
			switch (ActiveTab)
			{
				case TabType.Earned:
					OnShowEarnedAchievementsClicked();
					break;
				case TabType.Ongoing:
					OnShowInProgressAchievementsClicked();
					break;
				case TabType.Event:
					OnShowEventAchievementsClicked();
					break;
				case TabType.All:
				default:
					OnShowAllAchievementsClicked();
					break;
			}

			// The field sizes are set after the tab handler, so that handler's ReInit runs with
			// the previous sizes (0 on the first call). This final Layout applies the current
			// ones: 880 - 2 * 12 = 856 wide and 8 px shorter than the list area.
			this.panelWidth = (int)panelBackground.Width - panelOffset * 2;
			this.panelHeight = panelHeight - 8;
			achievementsPanel.Layout(this.panelWidth, this.panelHeight);
		}

		/// <summary>
		/// Lays out the panel with the stored inner size, repositions everything in the dialog and
		/// scrolls the list to the top; Init passes it to the panel as a callback.
		/// </summary>
		void ReInit()
		{
			achievementsPanel.Layout(panelWidth, panelHeight);
			Layout();
			achievementsPanel.SetScrollToTop();
		}

		/// <summary>
		/// Callback from the panel with the earned count and total bonus. It rebuilds both footer
		/// strings and re-lays out, because their widths change the centring. For 12 earned out of
		/// 50 visible, it shows Completed 12/50.
		/// </summary>
		void UpdateTexts(int complete, double bonus)
		{
			int total = TotalAchievements();
			String completedString = "Completed " + complete + "/" + total;
			String bonusString = "Bonus " + Utils.FormatBigNumber(bonus, false) + "% increase to all champion damage";

			completedText.SetText(completedString, "Verdana22", "left");
			bonusText.SetText(bonusString, "Verdana22", "left");
			Layout();
		}

		/// <summary>
		/// Counts the achievements the player can see: every non-hidden one plus any hidden ones
		/// already unlocked. A hidden, locked achievement is left out, so unlocking it raises the
		/// total by one.
		/// </summary>
		int TotalAchievements()
		{
			int total = 0;
			foreach (AchievementDef def in CrusadersGameDataSet.Instance.AchievementDefines.Values)
			{
				bool earned = controller.UserData.AchievementHandler.IsAchievementUnlocked(def.ID);
				bool hidden = def.Properties.ContainsKey("hidden");
				if (earned || !hidden)
				{
					total++;
				}
			}
			return total;
		}

		/// <summary>
		/// Adds the dialog to its parent, shows the panel, lays out, then registers for per-frame
		/// Update; Init must have run first.
		/// </summary>
		public void Show()
		{
			parentClip.addChild(this);
			achievementsPanel.Show(this);

			Layout();

			IsOpen = true;
			ShowDialog();

			DialogManager.Instance.AddDialogToUpdate(this);
		}

		public override void Update(float timeElapsed)
		{
			achievementsPanel.Update(timeElapsed);
		}

		/// <summary>
		/// Positions everything from fixed sizes. panelBackground is centred horizontally at (920 -
		/// 880) / 2 = 20. The footer gradient fills the space from the panel's bottom to 9 px above
		/// the background's bottom. The completed text is centred in the left half of the panel
		/// width and the bonus text in the right half.
		/// </summary>
		public void Layout()
		{
			background.Layout(FixedWidth, FixedHeight);

			panelBackground.X = (FixedWidth - panelBackground.Width) / 2;
			panelBackground.Y = StartY;

			scrollbackground.X = panelBackground.X + panelBackground.Width - scrollbackground.Width;
			scrollbackground.Y = panelBackground.Y;

			panelScroll.X = scrollbackground.X + (scrollbackground.Width - panelScroll.Width)/2;
			panelScroll.Y = scrollbackground.Y + (scrollbackground.Height - panelScroll.Height) / 2;

			float gradientY = panelBackground.Y + panelBackground.Height;
			float gradientHeight = background.BackgroundHeight - gradientY - 9;

			gradient.GetSprite().SetAsBox(FixedWidth - 16, (int)gradientHeight, UIConstants.RedGradient.Start, UIConstants.RedGradient.End);
			gradient.X = 8;
			gradient.Y = gradientY;

			float halfDialog = panelBackground.Width / 2;

			completedText.Y = gradientY + (gradientHeight - completedText.TextHeight) / 2;
			bonusText.Y = gradientY + (gradientHeight - bonusText.TextHeight) / 2;

			completedText.X = (halfDialog - completedText.TextWidth) / 2;
			bonusText.X = halfDialog + (halfDialog - bonusText.TextWidth) / 2;

			// Tabs sit in a row starting 20 px into the panel, 10 px apart, and overlap the panel
			// top by 1 px; 100 wide tabs land at X 40, 150, 260 and 370.
			float startX = panelBackground.X + 20;
			float spacing = 10;

			foreach (DrawableButton tab in tabs)
			{
				tab.X = startX;
				tab.Y = panelBackground.Y - TabHeight + 1;
				startX += tab.Width + spacing;
			}

			achievementsPanel.X = panelBackground.X + panelOffset;
			achievementsPanel.Y = panelBackground.Y + (panelBackground.Height - panelHeight) / 2;

			DialogWidth = FixedWidth;
			DialogHeight = FixedHeight;

			// On console the tab row is laid out again to start after the left bumper icon, the
			// right bumper goes to the panel's right edge, and the context menu is docked beneath
			// the background.
			if (GameSettings.IsConsole)
			{
				leftBump.X = panelBackground.X + 10;
				leftBump.Y = panelBackground.Y - leftBump.Height;

				startX = leftBump.X + leftBump.Width + spacing;

				foreach (DrawableButton tab in tabs)
				{
					tab.X = startX;
					tab.Y = panelBackground.Y - TabHeight + 1;
					startX += tab.Width + spacing;
				}

				rightBump.X = panelBackground.X + panelBackground.Width - rightBump.Width - 10;
				rightBump.Y = leftBump.Y;

				bottomContextMenu.Layout((int)background.BackgroundWidth, 60);
				bottomContextMenu.X = background.X;
				bottomContextMenu.Y = background.Y + background.BackgroundHeight;
			}
		}

		#region GamepadEvents

		public override IGamepadElement[] GetAllGamepadElements()
		{
			return base.GetAllGamepadElements();
		}

		/// <summary>
		/// Starts gamepad focus on the active tab, which SetTabs leaves as the only disabled one,
		/// and falls back to the first tab.
		/// </summary>
		public override IGamepadElement GetDefaultGamepadElement()
		{
			foreach (DrawableButton tab in tabs)
			{
				if (!tab.Enabled)
				{
					return tab;
				}
			}

			return tabs[0];
		}

		/// <summary>
		/// A bumper press moves gamepad selection one step left or right, then presses A on the new
		/// element, which clicks the neighbouring tab.
		/// </summary>
		public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
		{
			if (mode == GamepadButtonMode.Down)
			{
				switch (button)
				{
					case GamepadButton.LeftBump:
					case GamepadButton.RightBump:
						Vector2 directionVector = (button == GamepadButton.LeftBump) ? Vector2.left : Vector2.right;
						GamepadManager.Instance.SelectNextElement(directionVector);
						GamepadManager.Instance.SelectedElement.OnGamepadButton(GamepadButton.A, GamepadButtonMode.Down);
						return true;
				}
			}

			return base.OnGamepadOwnerButton(button, mode);
		}

		/// <summary>
		/// A horizontal impulse from either stick switches tabs the same way the bumpers do; any
		/// other input goes first to the panel, then to the base dialog.
		/// </summary>
		public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			AxisDirection dir = GamepadUtils.GetDirectionFromVector(vector);
			if (mode == GamepadAxisMode.Impulse)
			{
				if (dir == AxisDirection.Left || dir == AxisDirection.Right)
				{
					switch (axis)
					{
						case GamepadAxis.RightStick:
						case GamepadAxis.LeftStick:
							Vector2 directionVector = (dir == AxisDirection.Left) ? Vector2.left : Vector2.right;
							GamepadManager.Instance.SelectNextElement(directionVector);
							if (GamepadManager.Instance.SelectedElement != null) GamepadManager.Instance.SelectedElement.OnGamepadButton(GamepadButton.A, GamepadButtonMode.Down);
							return true;
					}
				}
			}

			if (achievementsPanel.OnGamepadAxis(axis, mode, vector))
			{
				return true;
			}

			return base.OnGamepadOwnerAxis(axis: axis, mode: mode, vector: vector);
		}

		/// <summary>
		/// Bumper prompts are enabled only while this dialog owns gamepad focus.
		/// </summary>
		protected override void ChangeFocusEvent(IGamepadElementOwner newOwner)
		{
			base.ChangeFocusEvent(newOwner);
			rightBump.Enabled = leftBump.Enabled = (this == newOwner);
		}

		#endregion
	}
}
