/*
 * Modal dialog that asks the player to confirm one inventory item: use a buff, open a chest or go
 * to the shop. For buffs it can add a slider to choose how many to use. Show must be called to
 * fill it: it stores the callbacks and item, works out the slider maximum, sizes the dialog from
 * the text and button heights, then runs SliderChanged(1) so the body text and Layout match an
 * amount of one. Slider moves go back through SliderChanged. Confirming passes currentAmount to
 * the accept callback before hiding. On consoles, the corner flair and click buttons give way to a
 * bottom context menu whose A button confirms.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs.Inventory {
	public class InventoryItemSelectDialog : Dialog {
		/// <summary>
		/// Nine-sliced in the constructor; the Width and Height that Show assigns are what
		/// SliderChanged later feeds back into Layout.
		/// </summary>
		protected Drawable background = new Drawable("BGStandard");

		/// <summary>
		/// Holds four corner decorations in a fixed array; the setters only fill slots, so
		/// AddChildren must run after all four are assigned, since it adds whatever each slot holds
		/// at that moment.
		/// </summary>
		internal class FlairContainer : Drawable {
			/// <summary>
			/// Slot order is top-left, top-right, bottom-left, bottom-right, matching the four
			/// properties below.
			/// </summary>
			private Drawable[] flair = new Drawable[4];

			public FlairContainer()
			{
			} // End of FlairContainer()

			public Drawable TopLeft { get { return flair[0]; } set { flair[0] = value; } }
			public Drawable TopRight { get { return flair[1]; } set { flair[1] = value; } }
			public Drawable BottomLeft { get { return flair[2]; } set { flair[2] = value; } }
			public Drawable BottomRight { get { return flair[3]; } set { flair[3] = value; } }

			public void AddChildren()
			{
				this.addChild(flair[0]);
				this.addChild(flair[1]);
				this.addChild(flair[2]);
				this.addChild(flair[3]);
			} // End of AddChildren()
		} // End of FlairContainer

		private FlairContainer borderFlair = new FlairContainer();
		/// <summary>
		/// Attached to the dialog only when Show finds a maximum above one; Layout checks
		/// slider.HasParent to know whether it is present.
		/// </summary>
		private Slider slider = new Slider(true);

		/// <summary>
		/// Value handed to the accept callback; Show resets it to 1 and each slider change
		/// overwrites it.
		/// </summary>
		private int currentAmount;
		/// <summary>
		/// Three quarters of FixedWidth (285 for 380). UpdateBodyText restores this before widening
		/// for multi-digit amounts, so the widening never builds up across slider moves.
		/// </summary>
		private float originalTextAreaWidth;
		protected UniformScaledGraphic icon = new UniformScaledGraphic();
		protected Drawable text = new Drawable();
		protected ResponseButtonsHolder responseButtons = new ResponseButtonsHolder("Yes", "Cancel", "Tiamat18");
		private int iconSize = 64;
		private int FixedWidth = 380;
		private int StartHeight = 80;
		/// <summary>
		/// Set by Show from the button height, text height, icon size and optional slider row; also
		/// used for centring the expand transition.
		/// </summary>
		private int CalculatedHeight;
		private int yStart = 20;

		private InventoryItemData data;
		private bool isBuff;

		/// <summary>
		/// Either callback may be null; both click handlers check before invoking and hide the
		/// dialog either way.
		/// </summary>
		private Action<int> OnAccept;
		private Action OnCancel;
		
		public InventoryItemSelectDialog(Drawable parentClip)
			: base(parentClip)
		{
			this.background.NineRect = Drawable.DefaultNineRect;
			
			// The right-hand corners reuse the left art mirrored horizontally with ScaleX = -1,
			// which is why Layout places them at width + 9 rather than subtracting their width.
			borderFlair.TopLeft = new Drawable("BorderFlair_1");
			borderFlair.BottomLeft = new Drawable("BorderFlair_2");
			borderFlair.TopRight = new Drawable("BorderFlair_1");
			borderFlair.TopRight.ScaleX = -1f;
			borderFlair.BottomRight = new Drawable("BorderFlair_2");
			borderFlair.BottomRight.ScaleX = -1f;
			borderFlair.AddChildren();

			addChild(background);
			addChild(borderFlair);
			addChild(icon);
			addChild(text);
			addChild(responseButtons);
			
			this.responseButtons.AcceptButton.OnClick = ClickedConfirm;
			this.responseButtons.RefuseButton.OnClick = ClickedCancel;

			// With FixedWidth 380 this gives a 285 px text column, centred later by Layout.
			originalTextAreaWidth = FixedWidth * 0.75f;
			text.TextAreaWidth = originalTextAreaWidth;

			responseButtons.Layout(FixedWidth);

			// On consoles the flair and click buttons are removed and an A-button context menu is
			// attached instead; Show rebuilds that menu with the item-specific label.
			if (GameSettings.IsConsole)
			{
				removeChild(borderFlair);
				removeChild(responseButtons);
				ConsoleButtonData[] buttonData = new ConsoleButtonData[] { this.GetCMBData(GamepadButton.A, "Yes", "Tiamat22") };
				this.SetBottomContextMenu(buttonData, true, true);
				this.addChild(this.bottomContextMenu);
			}
		} // End of InventoryItemSelectDialog()
		//------------------------------------

		private void ClickedCancel()
		{
			if (OnCancel != null)
				OnCancel();
			Hide();
		} // End of ClickedCancel()
		//------------------------------------

		private void ClickedConfirm()
		{
			if (OnAccept != null)
				OnAccept(this.currentAmount);
			Hide();
		} // End of ClickedConfirm()
		//------------------------------------

		void SliderChanged(int newAmount)
		{
			// Stored first so a confirm right after the move passes the new value.
			this.currentAmount = newAmount;

			this.UpdateBodyText(newAmount);

			// Re-lays out at the background's current size, so a slider move keeps the dimensions
			// Show chose while the text width may have grown.
			Layout((int)this.background.Width,(int)this.background.Height);
		} // End of SliderChanged()
		//------------------------------------

		private void UpdateBodyText(int newAmount)
		{
			// The body is action + amount + name + "?": a buff at amount 3 gives "Use 3 <name>?",
			// a chest gives "Open <name>?" with no amount, a gem gives "Go to the shop?", and any
			// other type gives just "?".
			string action = string.Empty;
			string amount = string.Empty;
			string name = string.Empty;
			switch (this.data.Type)
			{
				case InventoryItemData.ItemType.Buff:
					action = "Use ";
					amount = newAmount.ToString() + " ";
					name = this.data.buffDef.Name;
					break;
				case InventoryItemData.ItemType.Chest:
					action = "Open ";
					name = this.data.chestDef.Name;
					break;
				case InventoryItemData.ItemType.Gem:
					name = "Go to the shop";
					break;
				default:
					break;
			}

			// Reset before any widening so each call starts from 285.
			text.TextAreaWidth = originalTextAreaWidth;
			
			if (this.isBuff)
			{
				if (newAmount > 1)
				{
					// Only the first listed word found in the buff name is pluralised.
					// Regex.Replace changes every occurrence of it, e.g. "Potion" becomes
					// "Potions".
					string[] pluralTypes =  {	"Potion",
												"Contract",
											};

					foreach (string pluralType in pluralTypes)
					{
						if (System.Text.RegularExpressions.Regex.Match(this.data.buffDef.Name, pluralType).Success)
						{
							name = System.Text.RegularExpressions.Regex.Replace(this.data.buffDef.Name, pluralType, pluralType + "s" );
							break;
						}
					}

					// Adds 8 px per digit threshold: amount 5 adds 8, 42 adds 16, 150 adds 24, and
					// 1000 or more adds 32, so a 1000+ amount gets 317 px.
					if (newAmount > 1)
						text.TextAreaWidth = text.TextAreaWidth + 8f;
					if (newAmount >= 10)
						text.TextAreaWidth = text.TextAreaWidth + 8f;
					if (newAmount >= 100)
						text.TextAreaWidth = text.TextAreaWidth + 8f;
					if (newAmount >= 1000)
						text.TextAreaWidth = text.TextAreaWidth + 8f;
				}
			}

			this.text.SetText(action + amount + name + "?", "Tiamat18", "center");
		} // End of UpdateBodyText()
		//------------------------------------

		public void Show(InventoryItemData data, int? startX = null, int? startY = null, Action<int> confirmCallback = null, Action cancelCallback = null)
		{
			// Callbacks are replaced on each Show, so a previous caller's handlers are dropped.
			this.OnAccept = confirmCallback;
			this.OnCancel = cancelCallback;

			this.data = data;
			this.isBuff = this.data.Type == InventoryItemData.ItemType.Buff;

			this.currentAmount = 1;

			// The text is set for an amount of one before the height is computed below, because
			// CalculatedHeight reads text.TextHeight.
			this.UpdateBodyText(1);

			int maxAmount;

			// A buff with Duration 0 is capped at 10 per use; other buffs allow the whole stack.
			// Non-buffs get -1, which means no slider and no extra 24 px of height. E.g. a stack
			// of 25 with Duration 0 gives a maximum of 10.
			if (isBuff)
			{
				if (this.data.buffDef.Duration == 0)
					maxAmount = Math.Min(data.Amount, 10);
				else
					maxAmount = data.Amount;
			}
			else
			{
				maxAmount = -1;
			}

			// The label is "Use" for buffs, "Open" for chests and "Go" for everything else; it
			// drives both the click button and the console menu.
			string acceptText = isBuff ? "Use" : (data.Type == InventoryItemData.ItemType.Chest ? "Open" : "Go");
			responseButtons.UpdateTexts(acceptText, "Cancel");

			if (GameSettings.IsConsole)
			{
				ConsoleButtonData[] buttonData = new ConsoleButtonData[] { this.GetCMBData(GamepadButton.A, "$" + acceptText, "Tiamat22") };
				this.SetBottomContextMenu(buttonData, true, true);
			}

			this.icon.SetSize(iconSize, iconSize);
			// Buffs show their buff definition's graphic; chests and gems use the item's own
			// GraphicID.
			this.icon.SetGraphicByID(isBuff ? data.buffDef.Graphic : data.GraphicID);

			// Size and place
			this.CalculatedHeight = this.StartHeight + (int)(this.responseButtons.Height + this.text.TextHeight + this.iconSize + (maxAmount <= 1 ? 0 : 24));
			// The expand transition is set up only when both start coordinates are given; it grows
			// from that point to the centred spot, e.g. (ScreenWidth - 380) / 2 across.
			if (startX != null && startY != null)
			{
				this.dt = new DialogTransitionerExpand(this);
				((DialogTransitionerExpand)this.dt).SetValues((int)startX, (int)startY,
					(GameSettings.ScreenWidth - FixedWidth) / 2,
					(GameSettings.ScreenHeight - CalculatedHeight) / 2);
			}

			// The slider is given SliderChanged as its change handler, with its value display
			// turned off, and is laid out at the current text width and 24 px high.
			if (maxAmount > 1)
			{
				addChild(slider);
				slider.ShowValue = false;
				slider.Init(1, 1, maxAmount, SliderChanged, string.Empty);
				slider.Layout((int)this.text.TextAreaWidth,24);
			}
			else
			{
				removeChild(slider);
			}

			background.Width = FixedWidth;
			background.Height = CalculatedHeight;

			DialogWidth = FixedWidth;
			DialogHeight = CalculatedHeight;

			Layout(FixedWidth, CalculatedHeight);
			
			// Re-runs UpdateBodyText and Layout against the background size just assigned, so
			// everything is placed before ShowDialog makes it visible.
			SliderChanged(1);
			ShowDialog();
		} // End of Show()

		/// <summary>
		/// Reads text.TextHeight and slider.HasParent, so the text and slider membership must be
		/// settled before it runs.
		/// </summary>
		private void Layout(int width, int height)
		{
			// The corners sit 9 px outside each side and 10 px above the top; the bottom pair sits
			// 31 px above the bottom edge.
			this.borderFlair.TopLeft.X = this.borderFlair.BottomLeft.X = -9f;
			this.borderFlair.TopRight.X = this.borderFlair.BottomRight.X = width + 9;
			this.borderFlair.TopLeft.Y = this.borderFlair.TopRight.Y = -10f;
			this.borderFlair.BottomLeft.Y = this.borderFlair.BottomRight.Y = height - 31;

			// The buttons' top lies 1.5 button heights above the bottom, leaving half a height of
			// margin; the slider sits 10 px above them.
			this.responseButtons.Y = height - 3f * this.responseButtons.Height / 2f;
			slider.X = (width - slider.Width) / 2f;
			slider.Y = responseButtons.Y - slider.Height - 10f;

			this.icon.X = (width - iconSize) / 2;
			this.icon.Y = this.yStart;

			// Eyeball text vertically in middle of general area:
			float areaTop = this.icon.Y + this.icon.Height;
			float areaBottom = slider.HasParent ? slider.Y : responseButtons.Y;
			// E.g. icon bottom at 84, slider top at 180 and 30 px of text: Y = 84 + (96 - 30) / 2
			// = 117.
			this.text.Y = areaTop + (areaBottom - areaTop - this.text.TextHeight) / 2f;
			text.X = (width - text.TextAreaWidth) / 2f;

			// The console background is shortened by half a button height, the slider and text are
			// re-placed against that new bottom, and the context menu is attached directly under
			// the background.
			if (GameSettings.IsConsole)
			{
				int y = (int)(slider.HasParent ? slider.Y + slider.Height + slider.X : responseButtons.Y);

				this.background.Height = this.CalculatedHeight - this.responseButtons.Height / 2f;

				// Eyeball text vertically in middle of general area:
				this.slider.Y = this.background.Height - this.slider.Height - this.slider.X / 2f;
				areaBottom = slider.HasParent ? slider.Y : this.background.Height;
				this.text.Y = areaTop + (areaBottom - areaTop - this.text.TextHeight) / 2f;
				this.bottomContextMenu.Layout(this.DialogWidth, 60);
				this.bottomContextMenu.X = this.background.X;
				this.bottomContextMenu.Y = this.background.Height;
			}
		} // End of Layout

		public override IGamepadElement[] GetAllGamepadElements()
		{
			// The slider is the only gamepad element exposed.
			return new IGamepadElement[] { this.slider
				};
		} // End of GetAllGamepadElements()
		//------------------------------------

		public override IGamepadElement GetDefaultGamepadElement()
		{
			return this.slider;
		} // End of GetDefaultGamepadElement()
		//------------------------------------

		public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
		{
			// A pressed down confirms exactly like a click; every other button or mode falls
			// through to the base dialog.
			if (mode == GamepadButtonMode.Down)
			{
				switch (button)
				{
					case GamepadButton.A:
					{
						this.ClickedConfirm();

						return true;
					}

					default:
						break;
				}
			}

			return base.OnGamepadOwnerButton(button, mode);
		}

		public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			return base.OnGamepadOwnerAxis(axis, mode, vector);
		}
	} // End of InventoryItemSelectDialog class
} // End of namespace
