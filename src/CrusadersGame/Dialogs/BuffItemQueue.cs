/*
 * Collects buffs the player picks into a row of BuffItem tiles that can be activated together or
 * cleared. Add merges repeats of a buff ID into one tile's count, and Layout shows at most nine
 * tiles and sums the rest into a "+N" label. ACTIVATE fires the buff handler once per counted use,
 * then the optional callback from Init. CLEAR resets each def's use count, empties the queue and
 * calls its own callback. Init must supply the controller before activation.
 */
using System;
using System.Collections.Generic;

using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityEngine;

using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
	class BuffItemQueue : Drawable
	{
		private CrusadersGameController controller;
		private Drawable background = new Drawable("UIPhone_GeneralBackground");
		private DrawableButton activateQueueButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
		private DrawableButton cancelQueue = new DrawableButton("UIPhone_GenericRedButton", string.Empty);
		private Drawable moreText = new Drawable();
		private Action ActivateBuffsCallback;
		private Action ClearBuffQueueCallback;

		private List<BuffItem> queue = new List<BuffItem>();
		/// <summary>
		/// Tiles shown before the overflow label takes over; with the 55 px stride the label lands
		/// at 55 * 9 + 10 = 505.
		/// </summary>
		int itemsPerRow = 9;

		public BuffItemQueue()
		{
			addChild(background);
			addChild(activateQueueButton);
			addChild(cancelQueue);

			background.NineRect = new Rect(0.49f, 0.49f, 0.5f, 0.5f);
			background.Width = 820;
			background.Height = 100;

			activateQueueButton.SetButtonText("ACTIVATE!", "Tiamat14", "left");
			activateQueueButton.SetHeight(61);
			activateQueueButton.SetWidth(110);

			cancelQueue.SetButtonText("CLEAR", "Tiamat14", "left");
			cancelQueue.SetHeight(61);
			cancelQueue.SetWidth(110);

			activateQueueButton.OnClick = ActivateQueuedBuffs;
			cancelQueue.OnClick = ClearQueuedBuffs;
		}

		public CrusadersGameController Controller { get { return controller; } }

		public void Init(CrusadersGameController controller, Action ActivateBuffsCallback = null, Action ClearBuffQueueCallback = null)
		{
			this.controller = controller;
			this.ActivateBuffsCallback = ActivateBuffsCallback;
			this.ClearBuffQueueCallback = ClearBuffQueueCallback;
		}

		private void ClearQueuedBuffs()
		{
			Clear();

			if (ClearBuffQueueCallback != null)
			{
				ClearBuffQueueCallback();
			}
		}

		/// <summary>
		/// Activation leaves the queue as it is; only Clear empties it.
		/// </summary>
		private void ActivateQueuedBuffs()
		{
			ActivateQueuedBuffs(controller);

			if (ActivateBuffsCallback != null)
			{
				ActivateBuffsCallback();
			}
		}

		/// <summary>
		/// Detaches every tile first, then re-adds only the first nine in order, so tiles past the
		/// limit never stay on screen.
		/// </summary>
		public void Add(BuffDef buffDef)
		{
			foreach (BuffItem item in queue)
			{
				removeChild(item);
			}

			// Buffs are matched by ID, so adding a buff that is already queued bumps that tile's
			// count instead of adding a tile.
			BuffItem existingEntry = queue.Find((BuffItem item) => item.BuffID == buffDef.ID);
			if (existingEntry == null)
			{
				BuffItem item = new BuffItem(buffDef);
				queue.Add(item);
			}
			else
			{
				existingEntry.UpdateCountText();
			}

			for (int i = 0; i < queue.Count; ++i)
			{
				if (i >= itemsPerRow)
				{
					break;
				}

				addChild(queue[i]);
			}

			Layout();
		}

		/// <summary>
		/// Does not call Layout; the overflow label is removed here directly.
		/// </summary>
		public void Clear()
		{
			foreach (BuffItem item in queue)
			{
				item.ResetBuffUseCount();
				removeChild(item);
			}

			removeChild(moreText);

			// Clear the queue
			queue.Clear();
		}

		/// <summary>
		/// Each queued tile activates its buff Count times, so a tile showing x3 makes three
		/// UserActivateBuff calls.
		/// </summary>
		public void ActivateQueuedBuffs(CrusadersGameController controller)
		{
			foreach (BuffItem item in queue)
			{
				for (int i = 0; i < item.Count; i++)
				{
					controller.UserData.BuffHandler.UserActivateBuff(controller, item.Def.ID);
				}
			}
		}

		/// <summary>
		/// Places tiles at 10 + 55 * i, centred vertically: 100 px of background minus 50 px of
		/// tile puts them 25 px down. At the first index past the limit it puts the label there
		/// with the summed counts of all hidden tiles, so hidden tiles at x1 and x3 give "+4", and
		/// stops.
		/// </summary>
		public void Layout()
		{
			for (int i = 0; i < queue.Count; i++)
			{
				if (i >= itemsPerRow)
				{
					// Removing before adding keeps a single copy of the label and puts it on top.
					removeChild(moreText);
					addChild(moreText);
				
					int count = 0;
					for (int j = itemsPerRow; j < queue.Count; j++)
					{
						count += queue[j].Count;
					}

					moreText.SetText("+" + count, "Tiamat26", "left");
					moreText.X = 55 * i + 10;
					moreText.Y = background.Y + (background.Height - moreText.TextHeight) / 2;
					break;
				}

				queue[i].X = (55 * i) + 10;
				queue[i].Y = background.Y + ((background.Height - 50) / 2);
			}

			// Buttons are right-aligned: with the background at X 0, 820 px wide, and 110 px
			// buttons, ACTIVATE lands at 690 and CLEAR at 570.
			activateQueueButton.X = background.X + background.Width - activateQueueButton.Width - 20;
			activateQueueButton.Y = background.Y + (background.Height - activateQueueButton.Height) / 2;

			cancelQueue.X = activateQueueButton.X - cancelQueue.Width - 10;
			cancelQueue.Y = activateQueueButton.Y;
		}
	}
}
