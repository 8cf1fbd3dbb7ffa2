/*
 * Shows a horizontal, scrollable strip of ResetCurrencyDef entries and tracks one selected entry.
 * Init sorts the list and feeds it to the scroll window, which asks
 * GetDrawableFromResetCurrencyDef for a pooled ResetCurrencyBox per item and hands boxes back
 * through ReturnDrawable. A box click, an arrow button or ShiftSelectedFavour all end in
 * BoxClicked, which stores the selection, reports it through the Init callback, re-highlights the
 * active boxes and refreshes the arrows. Init must run first, since the selection and arrow-state
 * code walks defs, which is null until then. On console the arrow buttons are replaced by bumper
 * prompts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.BlessingsStore;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.BlessingsStore
{
	public class DivineFavorScroll : Drawable
	{
		private Action<ResetCurrencyDef> defClicked;
		private IEnumerable<ResetCurrencyDef> defs;
		private ResetCurrencyDef selectedDef;
		private ScrollWindow<ResetCurrencyDef> scrollWindow = new ScrollWindow<ResetCurrencyDef>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, 2);
		private DrawableButton leftButton = new DrawableButton("Button_SimpleYellow", string.Empty);
		private DrawableButton rightButton = new DrawableButton("Button_SimpleYellow", string.Empty);
		private UniformScaledGraphic leftButtonIcon = new UniformScaledGraphic("Icon_ScrollArrow", 128, 128);
		private UniformScaledGraphic rightButtonIcon = new UniformScaledGraphic("Icon_ScrollArrow", 128, 128);
		private ConsoleButton leftBump = new ConsoleButton();
		private ConsoleButton rightBump = new ConsoleButton();
		/// <summary>
		/// Boxes are reused as items come and go; activeBoxes holds only the boxes the scroll
		/// window currently has, so selection highlighting touches just those.
		/// </summary>
		private ObjectPool<ResetCurrencyBox> boxPool = new ObjectPool<ResetCurrencyBox>();
		private List<ResetCurrencyBox> activeBoxes = new List<ResetCurrencyBox>();
		private bool enabled;

		/// <summary>
		/// Console-only index of the selection in defs, set by Init and stepped by
		/// ShiftSelectedFavour; it is kept apart from selectedDef and is -1 when the selected def
		/// is not in the list.
		/// </summary>
		public int selectedFavor = 0;

		public DivineFavorScroll()
		{
			scrollWindow.DisplayItemReturn = ReturnDrawable;
			scrollWindow.DisplayItemSource = GetDrawableFromResetCurrencyDef;
			scrollWindow.Enabled = true;
			scrollWindow.Horz = true;
			scrollWindow.RemoveScrollBar();

			// The arrow icons are added above the buttons, so they ignore the mouse to let clicks
			// reach the buttons underneath.
			leftButtonIcon.MouseEnabled = rightButtonIcon.MouseEnabled = rightButtonIcon.MouseChildren = leftButtonIcon.MouseChildren = false;
			leftButton.OnClick = () => ScrollButtonClicked(true);
			rightButton.OnClick = () => ScrollButtonClicked(false);

			addChild(scrollWindow);
			addChild(leftButton);
			addChild(rightButton);
			addChild(leftButtonIcon);
			addChild(rightButtonIcon);

			// Console builds drop the clickable arrows and show left and right bumper prompts
			// instead; selection then moves through ShiftSelectedFavour.
			if (GameSettings.IsConsole)
			{
				removeChild(leftButton);
				removeChild(rightButton);
				removeChild(leftButtonIcon);
				removeChild(rightButtonIcon);

				leftBump.Init(new ConsoleButtonData(GamepadButton.LeftBump));
				addChild(leftBump);

				rightBump.Init(new ConsoleButtonData(GamepadButton.RightBump));
				addChild(rightBump);
			}
		}

		/// <summary>
		/// Finds the selected def's index and selects its neighbour, toward index 0 for left and
		/// toward the end for right. Nothing happens at either end or when selectedDef is not in
		/// defs. The choice goes through BoxClicked, so it is ignored while disabled.
		/// </summary>
		private void ScrollButtonClicked(bool left)
		{
			if (!left)
			{
				for (int i = 0; i < defs.Count(); i++)
				{
					if (defs.ElementAt(i) == selectedDef)
					{
						if (i == defs.Count() - 1)
						{
							return;
						}

						BoxClicked(defs.ElementAt(i + 1));
						break;
					}
				}
			}
			else
			{
				for (int i = defs.Count() - 1; i >= 0; i--)
				{
					if (defs.ElementAt(i) == selectedDef)
					{
						if (i == 0)
						{
							return;
						}

						BoxClicked(defs.ElementAt(i - 1));
						break;
					}
				}
			}
		}

		/// <summary>
		/// Replaces the content: clears the scroll window, then sorts the caller's list in place.
		/// That same list is kept as defs, so the caller also sees the new order. Then it sets the
		/// arrows and adds one item per def.
		/// </summary>
		public void Init(List<ResetCurrencyDef> defs, ResetCurrencyDef selected, Action<ResetCurrencyDef> defClicked, bool enabled)
		{
			this.defClicked = defClicked;
			this.defs = defs;
			this.enabled = enabled;

			scrollWindow.Clear();
			selectedDef = selected;

			defs.Sort(SortCurrencyDefs);
			SetButtons();
			// Each slot is 5 px wider than a box to leave a gap between neighbouring boxes.
			defs.ForEach(def => scrollWindow.AddItem(def, ResetCurrencyBox.BoxWidth + 5, ResetCurrencyBox.BoxHeight));

			if (GameSettings.IsConsole)
			{
				selectedFavor = defs.IndexOf(selected);
			}
		}

		/// <summary>
		/// Weighs three keys so a stronger key always outweighs all weaker ones combined. Permanent
		/// counts ±20, a positive CurrentAmount ±5 and ID ±1, with higher IDs first. Example: a
		/// permanent def with amount 0 and ID 3 against a non-permanent one with amount 10 and ID 7
		/// gives -20 + 5 + 1 = -14, so the permanent one comes first.
		/// </summary>
		private int SortCurrencyDefs(ResetCurrencyDef a, ResetCurrencyDef b)
		{
			int result = 0;

			if (a.IsPermanent)
			{
				result -= 20;
			}

			if (b.IsPermanent)
			{
				result += 20;
			}

			if (a.CurrentAmount > 0)
			{
				result -= 5;
			}

			if (b.CurrentAmount > 0)
			{
				result += 5;
			}

			if (a.ID > b.ID)
			{
				result--;
			}
			else if (a.ID < b.ID)
			{
				result++;
			}

			return result;
		}

		public void SetEnabled(bool enabled)
		{
			this.enabled = enabled;
			SetButtons();
		}

		/// <summary>
		/// Central selection path: ignored while disabled. Otherwise it stores the def, notifies
		/// the Init callback, highlights only the active box whose Def matches and refreshes the
		/// arrows.
		/// </summary>
		public void BoxClicked(ResetCurrencyDef def)
		{
			if (!enabled)
			{
				return;
			}

			selectedDef = def;

			if (defClicked != null)
			{
				defClicked(def);
			}

			activeBoxes.ForEach(box => box.SetSelected(box.Def == def));

			SetButtons();
		}

		/// <summary>
		/// Both arrows start disabled and grey. They turn on only while enabled and the selected
		/// def is found: the right one unless it is last, the left one unless it is first. With a
		/// single def both stay off.
		/// </summary>
		private void SetButtons()
		{
			rightButton.Enabled = leftButton.Enabled = false;
			rightButtonIcon.Greyscale = leftButtonIcon.Greyscale = true;

			for (int i = 0; i < defs.Count(); i++)
			{
				if (defs.ElementAt(i) == selectedDef && enabled)
				{
					rightButton.Enabled = i != defs.Count() - 1;
					rightButtonIcon.Greyscale = !rightButton.Enabled;
					leftButton.Enabled = i != 0;
					leftButtonIcon.Greyscale = !leftButton.Enabled;
					break;
				}
			}
		}

		/// <summary>
		/// Takes a box from the pool, records it as active and rebinds it to this def, marking it
		/// if it is the current selection.
		/// </summary>
		private ResetCurrencyBox GetDrawableFromResetCurrencyDef(ResetCurrencyDef def)
		{
			ResetCurrencyBox result = boxPool.GetNextObject();
			activeBoxes.Add(result);
			result.Init(def, BoxClicked);
			result.SetSelected(def == selectedDef);
			return result;
		}

		/// <summary>
		/// The cast relies on every displayed item coming from GetDrawableFromResetCurrencyDef; the
		/// box leaves activeBoxes before it goes back to the pool.
		/// </summary>
		private void ReturnDrawable(Drawable d)
		{
			ResetCurrencyBox drawable = (ResetCurrencyBox)d;
			activeBoxes.Remove(drawable);
			boxPool.ReturnObject(drawable);
		}

		public int ScrollHeight { get { return ResetCurrencyBox.BoxHeight; } }

		/// <summary>
		/// Puts the arrows at the edges with the scroll window between them; the left button keeps
		/// its current X.
		/// </summary>
		public void Layout(int width, int height)
		{
			leftButton.SetWidth(30);
			leftButton.SetHeight(ResetCurrencyBox.BoxHeight);
			leftButtonIcon.X = leftButton.X + (leftButton.Width - leftButtonIcon.MaxWidth) / 2;
			leftButtonIcon.Y = leftButton.Y + (leftButton.Height - leftButtonIcon.MaxHeight) / 2 - 1;

			rightButton.SetWidth(30);
			rightButton.SetHeight(ResetCurrencyBox.BoxHeight);
			rightButton.X = width - 30;

			// Mirrors the shared arrow graphic for the right side; taking the absolute value first
			// keeps repeated Layout calls from flipping it back.
			rightButtonIcon.ScaleX = -1 * Math.Abs(rightButtonIcon.ScaleX);
			// With the negative scale the graphic extends leftward from its X, so MaxWidth is
			// added rather than subtracted to centre it on the button.
			rightButtonIcon.X = rightButton.X + (rightButton.Width + rightButtonIcon.MaxWidth) / 2 + 1;
			rightButtonIcon.Y = rightButton.Y + (rightButton.Height - rightButtonIcon.MaxHeight) / 2;

			scrollWindow.X = leftButton.X + leftButton.Width + 5;
			scrollWindow.Y = 2;
			// Width between the arrows less the 5 px gap. Example: width 400 with the left button
			// at X 0 gives 400 - (0 + 30 + 5 + 30) = 335.
			int availableWidth = (int)(width - (leftButton.X + leftButton.Width + 5 + rightButton.Width));

			scrollWindow.Layout(availableWidth, ResetCurrencyBox.BoxHeight, 1, new Vector2(), true);

			if (GameSettings.IsConsole)
			{
				leftBump.X = 0;
				leftBump.Y = scrollWindow.Y + ((scrollWindow.Height - leftBump.Height) / 2);

				rightBump.X = width - rightBump.Width;
				rightBump.Y = leftBump.Y;

				// On console the window is laid out again to fit between the bumper prompts, with
				// an 8 px margin on each side.
				availableWidth = (int)(rightBump.X - (leftBump.X + leftBump.Width) - 16);
				scrollWindow.Layout(availableWidth, ResetCurrencyBox.BoxHeight, 1, new Vector2(), true);
				scrollWindow.X = leftBump.X + leftBump.Width + 8;
			}
		}

		/// <summary>
		/// Moves the console index one step in the direction of shift, kept within the list, and
		/// mirrors it with an arrow move; a zero shift does nothing.
		/// </summary>
		public void ShiftSelectedFavour(int shift)
		{
			if (shift < 0 && selectedFavor > 0)
			{ 
				selectedFavor--;
				ScrollButtonClicked(true);
			}
			else if (shift > 0 && selectedFavor < defs.Count() - 1)
			{
				selectedFavor++;
				ScrollButtonClicked(false);
			}
		}

		public void EnableConsoleButtons(bool enable)
		{
			leftBump.Enabled = rightBump.Enabled = enable;
		}

		/// <summary>
		/// One tile in the strip: a 56x58 background chosen by def type, with the def's graphic
		/// inset on top. Instances are pooled, so Init rebinds def, callback and selectability on
		/// each use.
		/// </summary>
		public class ResetCurrencyBox : Drawable, IGamepadElement
		{
			public const int BoxWidth = 56;
			public const int BoxHeight = 58;

			public ResetCurrencyDef Def;

			private Action<ResetCurrencyDef> onClick;
			private UniformScaledGraphic graphic = new UniformScaledGraphic(46, 46);
			private bool selected;
			private Drawable background = new Drawable("DivineFavorBG");
			private Drawable eventBackground = new Drawable("EventFavorBG");
			bool selectable = true;

			public ResetCurrencyBox()
			{
				background.NineRect = DefaultNineRect;
				eventBackground.NineRect = DefaultNineRect;
				graphic.MouseEnabled = graphic.MouseChildren = false;
				// The graphic can finish loading after Init, so Layout runs again to size it once
				// it arrives.
				graphic.Contents.OnGraphicLoaded += (d) => Layout();
				background.Events.MouseClick += Clicked;
				eventBackground.Events.MouseClick += Clicked;

				addChild(background);
				addChild(graphic);
			}

			/// <summary>
			/// Shows background frame 1 when selected and frame 0 otherwise. It is ignored for
			/// unselectable boxes and on console, where gamepad focus drives the frames through
			/// OnGamepadSelectionChanged.
			/// </summary>
			public void SetSelected(bool selected)
			{
				if (!selectable || GameSettings.IsConsole)
				{
					return;
				}

				this.selected = selected;
				background.SetSequence(0, selected ? 1 : 0, true);
				eventBackground.SetSequence(0, selected ? 1 : 0, true);
			}

			/// <summary>
			/// Clicks on an already selected box are dropped, so re-clicking does not fire the
			/// selection callback again.
			/// </summary>
			private void Clicked(Drawable e)
			{
				if (onClick != null && Def != null && !selected)
				{
					onClick(Def);
				}
			}

			/// <summary>
			/// A null def removes the graphic. Otherwise the permanent or event background is
			/// swapped in at child index 0 so it stays behind the graphic.
			/// </summary>
			public void Init(ResetCurrencyDef def, Action<ResetCurrencyDef> onClick, bool selectable = true)
			{
				this.selectable = selectable;
				this.onClick = onClick;
				Def = def;

				if (def == null)
				{
					graphic.RemoveFromParent();
				}
				else
				{
					addChild(graphic);
					graphic.SetGraphicByID(def.BoxGraphicID);

					if (def.IsPermanent)
					{
						eventBackground.RemoveFromParent();
						addChildAt(background, 0);
					}
					else
					{
						background.RemoveFromParent();
						addChildAt(eventBackground, 0);
					}
				}

				Layout();
			}

			public void Layout()
			{
				background.Width = BoxWidth;
				background.Height = BoxHeight;

				eventBackground.Width = BoxWidth;
				eventBackground.Height = BoxHeight;

				// The 46 px graphic at 5 px leaves 5 px on each side of the 56 px box and 7 px
				// below within its 58 px height.
				graphic.X = 5;
				graphic.Y = 5;
				graphic.SetSize(46, 46);
			}

			public bool OnGamepadSelectionChanged(bool wasSelected)
			{
				background.SetSequence(0, wasSelected ? 1 : 0, true);
				eventBackground.SetSequence(0, wasSelected ? 1 : 0, true);
				return true;
			}

			public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode)
			{
				return false;
			}

			public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
			{
				return false;
			}
		}
	}
}
