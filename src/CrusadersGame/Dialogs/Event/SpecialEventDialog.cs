/*
 * Runs the special-event dialog: a top bar, a description box, two side tabs and, below the
 * description, either the summary panel or the champion panel. The constructor sizes the parts
 * from the fixed 810 × 467 frame. On console it swaps the close button and corner flair for bumper
 * prompts and a bottom context menu. Show must be called with the event before use: it inits every
 * part, activates the Summary tab, lays out, and sets the static IsOpen flag that Hide clears. Tab
 * changes come from mouse clicks or, on gamepad, from the bumpers; both paths swap the panel child
 * and the description text.
 */
using System.Collections.Generic;
using CrusadersGame.GameUtils;
using CrusadersGame.SpecialEvent;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Event
{
	public class SpecialEventDialog : Dialog
	{
		/// <summary>
		/// Static, so it is shared by every instance; it is true between Show and Hide.
		/// </summary>
		public static bool IsOpen = false;

		/// <summary>
		/// Shared box-title style and centre-width fraction, read by the summary panel and the
		/// timer display.
		/// </summary>
		public static string BoxTitleFont = "Verdana9";
		public static Color BoxTitleColor = new Color(0.55f, 0.55f, 0.55f);
		public static float DescTextCenterPercent = 0.925f;

		public readonly int FixedWidth = 810;
		public readonly int FixedHeight = 467;
		public readonly int DescriptionHeight = 85;
		public readonly int PanelHeight = 335;

		private int selectedTab = 0;

		private SpecialEventHandler specialEvent;

		// controls
		private Drawable background = new Drawable("BGThick");
		private GenericDialogBackground.FlairContainer borderFlair = new GenericDialogBackground.FlairContainer();
		private DrawableButton closeButton = new DrawableButton("Button_SimpleRed", string.Empty);
		private List<EventTab> tabs = new List<EventTab>();

		private EventDialogTopBar topBar = new EventDialogTopBar();
		private EventDescriptionBox descriptionBox = new EventDescriptionBox();
		private EventSummaryPanel summaryPanel = new EventSummaryPanel();
		private EventChampionPanel championPanel = new EventChampionPanel();

		private int borderPadding = 18;

		private ConsoleButton leftBump = new ConsoleButton();
		private ConsoleButton rightBump = new ConsoleButton();

		public SpecialEventDialog(Drawable parentClip) : base(parentClip)
		{
			background.NineRect = Drawable.DefaultNineRect;
			borderFlair.Init();
			// Only the two top corner flairs are removed; the rest is positioned against the
			// background in Layout.
			borderFlair.TopLeft.RemoveFromParent();
			borderFlair.TopRight.RemoveFromParent();

			// layout
			topBar.CurrentWidth = FixedWidth;
			// Contents span the frame minus padding on both sides: 810 − 2 × 18 = 774.
			int contentsWidth = FixedWidth - borderPadding * 2;
			descriptionBox.Resize(contentsWidth, DescriptionHeight);
			summaryPanel.Resize(contentsWidth, PanelHeight);
			championPanel.Resize(contentsWidth, PanelHeight);

			tabs.Add(new EventTab());
			tabs.Add(new EventTab());


			addChild(topBar);
			// add children
			addChild(background);
			foreach (var tab in tabs)
			{
				addChild(tab);
			}
			addChild(descriptionBox);
			addChild(borderFlair);


			// close button
			if (GameSettings.IsConsole)
			{
				// Console gives the description box a fixed height of 180 and keeps its width.
				descriptionBox.Resize((int)(descriptionBox.Width), 180);

				removeChild(borderFlair);
				removeChild(closeButton);

				leftBump.Init(new ConsoleButtonData(GamepadButton.LeftBump));
				addChild(leftBump);

				rightBump.Init(new ConsoleButtonData(GamepadButton.RightBump));
				addChild(rightBump);

				// An empty button set still sets up bottomContextMenu, which Layout positions
				// under the background.
				ConsoleButtonData[] content = new ConsoleButtonData[0];
				SetBottomContextMenu(content, true);
				addChild(bottomContextMenu);

				selectedTab = 0;
			}
		}

		private void OnFAQButtonPressed()
		{
			GameDialogs.Instance.ShowSpecialEventFAQDialog(specialEvent);
		}

		public void CloseClicked()
		{
			Hide();
		} //END close_click()

		public override void Hide(bool instant = false)
		{
			IsOpen = false;
			base.Hide(instant);
		}

		public void Show(SpecialEventHandler specialEvent)
		{
			this.specialEvent = specialEvent;

			topBar.Init(specialEvent, CloseClicked);
			descriptionBox.Init(specialEvent.Description, "EVENT DESCRIPTION");
			summaryPanel.Init(specialEvent);
			championPanel.Init(specialEvent);

			// Missing tab graphics fall back to graphic ID 1.
			int tabGraphicID = specialEvent.TabGraphics.Count > 0 ? specialEvent.TabGraphics[0] : 1;
			tabs[0].Init(tabGraphicID, specialEvent.TabGlowGraphicID, "Summary", SummaryTabClicked);
			tabs[0].SetActive(true);


			tabGraphicID = specialEvent.TabGraphics.Count > 1 ? specialEvent.TabGraphics[1] : 1;
			tabs[1].Init(tabGraphicID, specialEvent.TabGlowGraphicID, "Champion", ChampionTabClicked);
			tabs[1].SetActive(false);

			selectedTab = 0;
			// Only one panel is a child at a time, and Show always reopens on the summary.
			removeChild(championPanel);
			addChild(summaryPanel);

			Layout(FixedWidth, FixedHeight);

			IsOpen = true;
			ShowDialog();
		} //END show()

		#region Layout

		public void Layout(int width, int height)
		{
			DialogWidth = width;
			// The top bar's height is taken out of the dialog height. The bar itself is placed
			// before the origin by its background height plus 10.
			DialogHeight = height - topBar.ActualHeight;
			topBar.Y = -(topBar.BackgroundHeight) - 10;

			background.Width = FixedWidth;
			background.Height = FixedHeight;
			borderFlair.SetPositions(background);

			RefreshTabs();

			descriptionBox.X = borderPadding;
			descriptionBox.Y = borderPadding;
			summaryPanel.X = descriptionBox.X;
			// Both panels share one slot 10 past the description box, so whichever is the current
			// child appears there.
			summaryPanel.Y = descriptionBox.Y + descriptionBox.Height + 10;
			championPanel.X = summaryPanel.X;
			championPanel.Y = summaryPanel.Y;


			float summaryBottomY = (summaryPanel.Y + PanelHeight);
			float helpButtonYSpace = FixedHeight - summaryBottomY - 7;

			if (GameSettings.IsConsole)
			{
				// On console the background is resized to wrap exactly the padding, description,
				// gap and panel. The context menu attached at its bottom then follows the content.
				background.Height = borderPadding + descriptionBox.Height + 10 + summaryPanel.Height + borderPadding;

				// The left bumper prompt is centred beside the first tab's start, and the right
				// prompt sits past the last tab at the same X.
				leftBump.X = tabs[0].X + ( tabs[0].Width - leftBump.Width ) / 2.0f;
				leftBump.Y = tabs[0].Y - leftBump.Height;

				rightBump.X = leftBump.X;
				rightBump.Y = tabs[tabs.Count - 1].Y + tabs[tabs.Count - 1].Height;

				bottomContextMenu.Layout(width, 60);
				bottomContextMenu.X = background.X;
				bottomContextMenu.Y = background.Y + background.Height;
			}
		}

		#endregion

		#region Tabs

		private void SummaryTabClicked(EventTab clickedTab)
		{
			TabClicked(clickedTab);

			removeChild(championPanel);
			addChild(summaryPanel);

			// Switching back to the summary restores the event description in the shared box.
			descriptionBox.Init(specialEvent.Description, "EVENT DESCRIPTION");
		}

		private void ChampionTabClicked(EventTab clickedTab)
		{
			TabClicked(clickedTab);

			removeChild(summaryPanel);
			addChild(championPanel);

			// The biography always comes from the first hero, so Heroes must not be empty when
			// this tab opens.
			descriptionBox.Init(specialEvent.Heroes[0].CharacterDetails.Backstory, "CHAMPION BIOGRAPHY");
		}

		/// <summary>
		/// Every tab is set inactive before the clicked one is set active, so exactly one stays
		/// active. RefreshTabs then re-places them, because each X depends on a width that changes
		/// between 64 and 70.
		/// </summary>
		private void TabClicked(EventTab clickedTab)
		{
			// reset tabs
			foreach (var tab in tabs)
			{
				tab.SetActive(false);
			}

			// show the one that's clicked
			clickedTab.SetActive(true);

			RefreshTabs();
		}

		private void RefreshTabs()
		{
			// Tabs hang left of the dialog, overlapping it by 1, and stack every 83 starting at
			// 83, giving Y = 83 and 166 for the two tabs.
			int offset = 83;
			int yPos = offset;
			foreach (var tab in tabs)
			{
				tab.X = -tab.Width + 1.0f;
				tab.Y = yPos;
				yPos += offset;
			}
		}

		/// <summary>
		/// Maps a gamepad tab index to the same handler a mouse click calls; other indices do
		/// nothing.
		/// </summary>
		private void TabSelected(int selected)
		{
			switch (selected)
			{
				case 0:
					SummaryTabClicked(tabs[selected]);
					break;
				case 1:
					ChampionTabClicked(tabs[selected]);
					break;
			}
		}

		#endregion

		#region Update

		public override void Update(float timeElapsed)
		{
			topBar.Update(timeElapsed);
			// The summary panel keeps polling achievements even while the champion panel is
			// showing.
			summaryPanel.Update(timeElapsed);
		}

		#endregion

		#region Default Gamepad Element 
		public override IGamepadElement GetDefaultGamepadElement()
		{
			// selectedTab is changed by the bumper handling below and reset to 0 by Show.
			switch (selectedTab)
			{
				case 0:
					return summaryPanel.GetDefaultGamepadElement();
				case 1:
					return championPanel.GetDefaultGamepadElement();
				default:
					// Any other selectedTab falls back to the first element the base dialog
					// reports.
					var dialogElements = base.GetAllGamepadElements();
					return dialogElements[0];
			}
		}
		#endregion


		#region Gamepad
		public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
		{
			// Buttons act on release only. Bumpers step the tab index, clamped to 0 and tabs.Count
			// − 1, so left on the first tab changes nothing. A change swaps the panel and
			// refreshes the gamepad owner. Base handling runs afterwards in every case.
			if (mode == GamepadButtonMode.Up)
			{
				var targetTab = selectedTab;
				switch (button)
				{
					case GamepadButton.Y:
						topBar.InfoButtonClicked();
						break;

					case GamepadButton.LeftBump:
						targetTab = Mathf.Max(selectedTab - 1, 0);
						break;

					case GamepadButton.RightBump:
						targetTab = Mathf.Min(selectedTab + 1, tabs.Count - 1);
						break;
				}

				if (selectedTab != targetTab)
				{
					selectedTab = targetTab;
					TabSelected(selectedTab);
					GamepadManager.Instance.RefreshOwner();
				}
			}

			return base.OnGamepadOwnerButton(button, mode);
		}

		public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			return base.OnGamepadOwnerAxis(axis, mode, vector);
		}

		protected override void ChangeFocusEvent(IGamepadElementOwner newOwner)
		{
			base.ChangeFocusEvent(newOwner);
			// Bumper prompts and the top bar's console buttons are enabled only while this dialog
			// owns gamepad focus.
			bool ownerIsThis = newOwner == this;
			rightBump.Enabled = leftBump.Enabled = ownerIsThis;

			topBar.EnableConsoleButtons(newOwner == this);
		}
		#endregion
	}
}
