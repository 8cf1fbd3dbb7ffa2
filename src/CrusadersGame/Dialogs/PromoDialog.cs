/*
 * Shows a promotion dialog with a header graphic, a buff panel, a chest panel, a countdown and a
 * shop button. Show fills every panel from the special event, lays the dialog out at 700×400, and
 * registers it for updates. Update then ticks the countdown and closes the dialog once the event
 * is no longer active. Layout runs again whenever the header graphic finishes loading, because the
 * title's size drives every row below it. Console builds replace the mouse buttons with a gamepad
 * A prompt and a bottom context menu.
 */
using CrusadersGame.Dialogs.Promo;
using CrusadersGame.GameScreen;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using CrusadersGame.GameUtils;
using System.Linq;
using CrusadersGame.SpecialEvent;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
	public class PromoDialog : Dialog
	{
		public static bool IsOpen { get; internal set; }

		private CrusadersGameController controller;

		private SpecialEventHandler specialEvent;

		private bool initController;

		protected Drawable background = new Drawable("BGStandard");
		protected Drawable titleBox = new Drawable("BGStandard");
		protected DrawableButton closeButton = new DrawableButton("UI_CloseButton");
		protected Drawable title = new Drawable();
		protected BuffDisplay buffDisplay = new BuffDisplay();
		protected ChestDisplay chestDisplay = new ChestDisplay();
		protected PromoCountdownTimer timer = new PromoCountdownTimer();
		
		protected DrawableButton openShopButton = new DrawableButton("Button_SimpleBlue", "Shop");
		private ConsoleButton openShopButtonConsole = new ConsoleButton();
		
		public PromoDialog(Drawable parentClip) : base(parentClip)
		{
			addChild(background);
			addChild(titleBox);
			addChild(title);
			addChild(closeButton);
			addChild(chestDisplay);
			addChild(timer);
			addChild(openShopButton);
			addChild(buffDisplay);

			background.NineRect = Drawable.DefaultNineRect;
			titleBox.NineRect = Drawable.DefaultNineRect;

			closeButton.OnClick = CloseButtonClicked;
			closeButton.MinimumClickRegionSize = 80;

			openShopButton.OnClick = ShopButtonClicked;
			openShopButton.MatchTextSize = false;
			openShopButton.SetButtonText("Shop", "Tiamat20");
			openShopButton.TextOffsetY = -1;
			// The title's size is unknown until its graphic loads, so layout is redone at that
			// point. The handler stays attached, so every later header load also triggers a
			// 700×400 relayout.
			title.OnGraphicLoaded += d => Layout(700, 400);
			
			if (GameSettings.IsConsole)
			{
				// The mouse shop button is removed but still laid out, because its rectangle
				// positions the console prompt.
				removeChild(closeButton);
				removeChild(openShopButton);
				
				openShopButtonConsole.Init(
					new ConsoleButtonData(
						GamepadButton.A, "$Shop", "Tiamat26")
				);
				addChild(openShopButtonConsole);
				
				SetBottomContextMenu(new ConsoleButtonData[0]);
				addChild(bottomContextMenu);
			}
		}

		public void Show(CrusadersGameController controller, SpecialEventHandler specialEvent)
		{
			this.controller = controller;
			this.specialEvent = specialEvent;
			title.LoadFromGraphicID(specialEvent.PromoHeader);
			// The buff panel is initialised only when the event carries buff info.
			if (specialEvent.BuffInfo != null)
				buffDisplay.Init(controller, specialEvent);
			
			// First() throws if the event has no chests, so every promo event must supply at least
			// one.
			chestDisplay.Init(specialEvent.PromoChestDesc, specialEvent.Chests.First());

			// The remaining time is the end time minus now, truncated to an int.
			timer.Init((int) (specialEvent.EndsAt - Utils.NowTime()));
			
			Layout(700, 400);
			ShowDialog();
			// Registering with the dialog manager is what lets Update tick the timer and check
			// whether the event is still active.
			DialogManager.Instance.AddDialogToUpdate(this);
		}

		public void Layout(int width, int height)
		{
			int edge = 6;
			int spacing = 10;

			background.Width = width;
			background.Height = height;

			closeButton.X = width - closeButton.Width - 3;
			closeButton.Y = 3;
			
			titleBox.Width = title.Width + edge * 2;
			titleBox.Height = title.Height + edge * 2;
			LayoutUtils.CenterHorizontallyOn(titleBox, background);
			// A negative Y makes the title box straddle the dialog's top edge, with half of it
			// above the background.
			titleBox.Y = -titleBox.Height/2f;
			LayoutUtils.CenterHorizontallyOn(title, titleBox);
			LayoutUtils.CenterVerticallyOn(title, titleBox);
			
			
			// The buff column takes about two thirds of the width. At 700: 466.67 − 30 − 12 =
			// 424.67, which truncates to 424, so the chest column gets 700 − 424 − 30 − 12 = 234.
			int buffDisplayArea = (int)((width * 2/3f) - (3 * spacing) - (2 *edge));
			int chestDisplayArea = width - buffDisplayArea - 3*spacing - 2 * edge;
			// The title box bottom sits at half its height. For example, a 40-pixel title box and
			// a 30-pixel timer give 400 − (20 + 10 + 10 + 30 + 10 + 6) = 314.
			int displayHeight = height - (int)(titleBox.Y + titleBox.Height + spacing + spacing + timer.FixedHeight + spacing + edge);

			buffDisplay.Layout(buffDisplayArea, displayHeight);
			buffDisplay.X = spacing + edge;
			buffDisplay.Y = titleBox.Y + titleBox.Height + spacing;
			
			chestDisplay.Layout(chestDisplayArea, displayHeight);

			// At 700 wide, the chest column starts at 16 + 424 + 10 = 450 and ends at 684, leaving
			// the same 16-pixel margin on the right as on the left.
			chestDisplay.X = buffDisplay.X + buffDisplayArea + spacing;
			chestDisplay.Y = buffDisplay.Y;
			
			timer.X = buffDisplay.X;
			timer.Y = buffDisplay.Y + displayHeight + spacing;

			// The shop button fills the chest column's width on the timer's row, so the two bottom
			// items line up.
			openShopButton.SetWidth(chestDisplayArea);
			openShopButton.SetHeight(timer.FixedHeight);
			openShopButton.X = chestDisplay.X;
			openShopButton.Y = timer.Y;

			DialogWidth = width;
			DialogHeight = height;

			if (GameSettings.IsConsole)
			{
				// The console prompt is centred inside the slot the mouse shop button would
				// occupy.
				openShopButtonConsole.X = openShopButton.X + (openShopButton.Width - openShopButtonConsole.Width) / 2;
				openShopButtonConsole.Y = openShopButton.Y + (openShopButton.Height - openShopButtonConsole.Height) / 2;
				
				bottomContextMenu.Layout(DialogWidth, 60);
				bottomContextMenu.X = background.X;
				// The context menu hangs directly under the background, outside the 700×400 area.
				bottomContextMenu.Y = background.Y + background.Height;
			}
		}

		private void ShopButtonClicked()
		{
			// The shop opens for the same special event before this dialog hides.
			GameDialogs.Instance.ShowShopDialog(controller.ActiveCampaignData, controller, specialEvent);
			Hide();
		}

		private void CloseButtonClicked()
		{
			Hide();
		}

		public override void Update(float timeElapsed)
		{
			base.Update(timeElapsed);
			timer.Update(timeElapsed);

			// Update dereferences specialEvent, so Show must have run before the dialog is
			// updated.
			if (!specialEvent.Active)
				Hide();
		}
		
		public override void Hide(bool instant = false)
		{
			base.Hide(instant);
		}

		public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
		{
			// Gamepad A pressed down acts as the shop button; every other input falls through to
			// the base dialog.
			if (button == GamepadButton.A && mode == GamepadButtonMode.Down)
			{
				ShopButtonClicked();
				return true;
			}
			return base.OnGamepadOwnerButton(button, mode);
		}
	}
}
