/*
 * Stacks popup notices announcing unlocked upgrades above screen positions and animates each one
 * through a small state machine. The manager takes a notice from a pool, keys it by its origin's
 * x, and looks at any older notices with the same key: it pushes one up by a slot and hides the
 * rest. It also hides notices whose keys lie within one notice width. Each notice tweens up to its
 * target, waits, then fades upward and reports through its finish callback. The manager then drops
 * it from its stack and returns it, and any emptied list, to the pools.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class NewUpgradeNotification : Drawable
	{

		public enum State
		{
			Inactive,
			Showing,
			Waiting,
			Hiding,
			Bumping
		}

		public State state;
		/// <summary>
		/// Stays -1 until Init; the manager uses it to find the stack this notice belongs to when
		/// it finishes.
		/// </summary>
		public int Key = -1;

		private const float entry_time = 0.2f;
		private const float linger_time = 1.75f;
		private const float exit_time = 0.25f;
		private const float bump_time = 0.15f;

		private const int bump_padding = 10;	// Extra padding above each popup when more than one is displayed

		public int StartY;					// The starting point for the entry and exit tweens
		public int TargetY;					// The target for the entry tween and rest position while waiting

		public int SortOrder = -1;			// Upgrades are sorted by their required level when there are multiple up at once

		UpgradeNotificationContents contents = new UpgradeNotificationContents();
		private SimpleTimer timer = new SimpleTimer();
		private SimpleTween tween = new SimpleTween();
		private Action<NewUpgradeNotification> FinishCallback;


		public float FixedWidth { get { return contents.FixedWidth; } }
		public float FixedHeight { get { return contents.FixedHeight; } }
		/// <summary>
		/// Distance an older notice is pushed up per slot; with the default height of 120 this is
		/// 130.
		/// </summary>
		public float BumpHeight { get { return FixedHeight + bump_padding; } }

        public NewUpgradeNotification()
		{
			addChild(contents);
		}

		/// <summary>
		/// Must run before Show. A pooled notice may have been faded by an earlier Hide, so the
		/// contents are reset to full opacity and scale here.
		/// </summary>
		public void Init(UpgradeDef data, int width, int startY, int targetY, int key, Action<NewUpgradeNotification> finishCallback)
		{
			this.StartY = startY;
			this.TargetY = targetY;
			this.Key = key;
			this.SortOrder = data.RequiredLevel;
			this.FinishCallback = finishCallback;

			contents.Init(data, width);
			contents.Alpha = 1f;
			contents.ScaleX = 1f;
			contents.ScaleY = 1f;
		}

		/// <summary>
		/// Moves from StartY to TargetY over entry_time, then hands off to Wait for the full linger
		/// time, and Wait in turn starts Hide.
		/// </summary>
		public void Show()
		{
			tween.Init(t =>
			{
				Parent.setChildIndex(this, Parent.NumChildren - 1);	// Any time a notification is shown it is brought to the front
				Y = Mathf.Lerp(StartY, TargetY, t);
			}, SimpleTween.EaseLinear, 0f, 1f, entry_time, false);

			tween.OnFinish = () => Wait(linger_time);

			state = State.Showing;
		}

		public void Wait(float time = linger_time)
		{
			timer.Start(time, Hide, false);

			state = State.Waiting;
		}

		public void Hide()
		{
			timer.Stop();
			// The timer is stopped first so a pending Wait cannot start Hide again; an already
			// hiding notice keeps its running exit tween, so its finish callback fires once.
			if (state == State.Hiding) return;
			tween.Init(t =>
			{
				// Rises one and a half heights above the rest position while fading; with height
				// 120 it ends 180 above TargetY.
				Y = Mathf.Lerp(TargetY, TargetY - 3f * FixedHeight / 2f, t);
				contents.Alpha = 1f - t;
			}, SimpleTween.EaseLinear, 0f, 1f, exit_time, false);

			tween.OnFinish = () =>
			{
				timer.Stop();
				tween.Stop();

				this.FinishCallback(this);
			};

			state = State.Hiding;
		}

		/// <summary>
		/// Moves the notice to newTarget while keeping it visible; Inactive and Hiding notices are
		/// left alone and keep their state.
		/// </summary>
		public void Bump(int newTarget)
		{
			switch (state)
			{
				case State.Waiting:
				{
					// The remaining wait is captured before stopping, so after the move the notice
					// lingers only for what it had left, e.g. 0.6 of 1.75 seconds.
					float timeLeft = timer.TimeLeft;
					timer.Stop();
					tween.Init(t => { Y = Mathf.Lerp(TargetY, newTarget, t); }, SimpleTween.EaseLinear, 0f, 1f, bump_time, false);
					tween.OnFinish = () =>
					{
						TargetY = newTarget;
						Wait(timeLeft);
					};
				}
				break;
				case State.Showing:
				case State.Bumping:
				{
					// The running tween is not interrupted; its finish handler is replaced so the
					// move starts when the current animation ends, after which the notice waits a
					// full linger time.
					tween.OnFinish = () =>
					{
						tween.Init(t => { Y = Mathf.Lerp(TargetY, newTarget, t); }, SimpleTween.EaseLinear, 0, 1, bump_time, false);
						tween.OnFinish = () =>
						{
							TargetY = newTarget;
							Wait(linger_time);
						};
					};
				}
				break;

				default: return;
			}

			state = State.Bumping;
		}

		/// <summary>
		/// Stops at once without the exit animation and reports finished immediately; the manager
		/// uses this when clearing everything.
		/// </summary>
		public void Clear()
		{
			timer.Stop();
			tween.Stop();

			FinishCallback(this);

			state = State.Inactive;
		}

		internal class UpgradeNotificationContents : Drawable
		{
			private Drawable background = new Drawable("BGThin");
			private Drawable upgradeUnlockedText = new Drawable();
			private Drawable levelText = new Drawable();
			private Drawable descriptionText = new Drawable();

			private Drawable topLeftGarnish = new Drawable("BorderFlair_4");
			private Drawable topRightGarnish = new Drawable("BorderFlair_4");
		
			private string titleFont = "Tiamat12";
			private string levelFont = "Tiamat12";
			private string descFont = "Verdana10";

			public float FixedWidth = 250;
			public float FixedHeight = 120;

			private float xPadding = 20;

			public UpgradeNotificationContents()
			{

				background.NineRect = Drawable.DefaultNineRect;

				levelText.Tint = Color.yellow;
				descriptionText.Tint = UIConstants.GoldBorder;

				// The negative X scale mirrors the flair so the right one faces the left one.
				topRightGarnish.ScaleX *= -1;
				
				addChild(background);
				addChild(topLeftGarnish);
				addChild(upgradeUnlockedText);
				addChild(levelText);
				addChild(descriptionText);
				addChild(topRightGarnish);
				
			}

			public void Init(UpgradeDef upgrade, int width)
			{
				this.FixedWidth = width;

				// Text areas are inset by xPadding on each side; a width of 250 leaves 210.
				this.upgradeUnlockedText.TextAreaWidth = FixedWidth - xPadding * 2f;
				this.levelText.TextAreaWidth = FixedWidth - xPadding * 2f;
				this.descriptionText.TextAreaWidth = FixedWidth - xPadding * 2f;

				this.upgradeUnlockedText.SetText("Upgrade Unlocked", titleFont, "left", 1f);
				this.levelText.SetText("LEVEL " + upgrade.RequiredLevel + " UPGRADE", levelFont, "left", 1f);
				this.descriptionText.SetText(upgrade.EffectDef.GetEffectDescription(null, upgrade, null, null), descFont, "left", 0.8f);

				// Only the width comes from the caller; the height keeps its field value.
				Layout((int)FixedWidth, (int)FixedHeight);
			}

			public void Layout(int width, int height)
			{
				background.Width = width;
				background.Height = height;

				this.upgradeUnlockedText.X = xPadding;
				this.upgradeUnlockedText.Y = 15;
				this.levelText.X = this.upgradeUnlockedText.X;
				this.levelText.Y = 38;

				this.descriptionText.X = this.upgradeUnlockedText.X;
				// The description is bottom aligned 20 above the lower edge, so longer text grows
				// upward toward the level line.
				this.descriptionText.Y = height - this.descriptionText.TextHeight - 20;

				this.topLeftGarnish.X = -6;
				this.topLeftGarnish.Y = -8;
				// Because this flair is mirrored, width + 6 places it symmetric to the left one at
				// -6.
				this.topRightGarnish.X = width + 6;
				this.topRightGarnish.Y = this.topLeftGarnish.Y;
			}
		}
	}

	public class UpgradeNotificationManager
	{
		private const int max_stacked_notices = 2;

		private Drawable parentLayer;
		private CrusadersGameController controller;

		/// <summary>
		/// Maps an origin x to the notices shown at that position, one list per key, with the lists
		/// taken from listPool.
		/// </summary>
		private Dictionary<int, List<NewUpgradeNotification>> activeNotices = new Dictionary<int, List<NewUpgradeNotification>>();

		private ObjectPool<List<NewUpgradeNotification>> listPool = new ObjectPool<List<NewUpgradeNotification>>();
		private ObjectPool<NewUpgradeNotification> notificationPool = new ObjectPool<NewUpgradeNotification>();

		public UpgradeNotificationManager()
		{
		}

		public void Init(CrusadersGameController controller)
		{
			this.controller = controller;
			this.parentLayer = controller.GameScreen.TooltipLayer;

			ClearAll();
		}

		/// <summary>
		/// The notice starts just above origin and rises to a point above nextDims.y plus 35
		/// pixels; for origin.y 600, nextDims.y 100 and height 120, StartY is 480 and TargetY 345.
		/// </summary>
		public void ShowUpgradeNotification(UpgradeDef data, int width, Vector2 nextDims, Vector2 origin)
		{
			NewUpgradeNotification notice = notificationPool.GetNextObject();
			notice.X = origin.x - width / 2;
			// FixedHeight is read before Init, which leaves the height unchanged, so this already
			// uses the contents' height.
			notice.Y = origin.y - notice.FixedHeight;

			int key = (int)origin.x;	// Notifications are keyed by the x of their origin so overlapping ones can be found
			notice.Init(data, width, (int)notice.Y, (int) (origin.y - nextDims.y - notice.FixedHeight - 35), key, NoticeFinished);
			parentLayer.addChild(notice);

			if (activeNotices.ContainsKey(key))
			{
				List<NewUpgradeNotification> stack = activeNotices[key];

				// Sort them by their required level, with higher ones on top of lower ones
				stack.Sort((x, y) => y.SortOrder.CompareTo(x.SortOrder));

				int bump = (int)notice.BumpHeight;

				// After sorting, the first older notice is bumped one slot above the new target,
				// e.g. TargetY 345 with bump 130 sends it to 215; every later one is hidden.
				// Notices that are already hiding still take a place in this count.
				int i = 1;
				foreach (NewUpgradeNotification olderNotice in stack)
				{
					if (i < max_stacked_notices)
					{
						olderNotice.Bump(notice.TargetY - (bump * i));
					}
					else
					{
						olderNotice.Hide();
					}

					i++;
				}

				// Added after the loop so the new notice itself is neither bumped nor hidden.
				stack.Add(notice);
				notice.Show();

			}
			else
			{
				activeNotices.Add(key, listPool.GetNextObject());
				activeNotices[key].Add(notice);

				notice.Show();
			}

			// Now check for overlaps
			int ckey = notice.Key;
			int cwidth = (int)notice.FixedWidth;

			foreach (int curKey in activeNotices.Keys)
			{
				if (curKey == ckey)
					continue;

				// Keys are origin x values, so a stack within one notice width on either side
				// counts as overlapping; with ckey 500 and width 250, keys from 250 to 750 are hit
				// and their notices hidden.
				bool overlapsRight = (curKey + cwidth >= ckey && curKey < ckey);
				bool overlapsLeft = (curKey - cwidth <= ckey && curKey > ckey);

				if (overlapsRight || overlapsLeft)
				{
					foreach (NewUpgradeNotification overlappedNotice in activeNotices[curKey])
					{
						overlappedNotice.Hide();
					}
				}
			}
		}

		/// <summary>
		/// Finish callback for every notice. It removes the notice from its keyed stack; if it was
		/// the last one, it also releases the key and returns the cleared list to listPool. It then
		/// detaches the notice and returns it to notificationPool.
		/// </summary>
		private void NoticeFinished(NewUpgradeNotification notice)
		{
			// Even without a stack, the notice is still detached and pooled so it does not remain
			// on the layer.
			if (!activeNotices.ContainsKey(notice.Key))
			{
				Debug.LogError("Key not found: This shouldn't be possible");

				parentLayer.removeChild(notice);
				notificationPool.ReturnObject(notice);

				return;
			}

			List<NewUpgradeNotification> stack = activeNotices[notice.Key];

			if (stack.Count == 1)
			{
				activeNotices.Remove(notice.Key);

				stack.Clear();
				listPool.ReturnObject(stack);
			}
			else
			{
				stack.Remove(notice);
			}

			parentLayer.removeChild(notice);
			notificationPool.ReturnObject(notice);
		}

		private void ClearAll()
		{
			// Copies are iterated because each Clear calls NoticeFinished, which removes entries
			// from these lists and from the dictionary during the loop.
			foreach (List<NewUpgradeNotification> notificationList in new List<List<NewUpgradeNotification>>(activeNotices.Values))
			{
				foreach (NewUpgradeNotification notice in new List<NewUpgradeNotification>(notificationList))
				{
					notice.Clear();
				}
			}

			activeNotices.Clear();
		}
	}
}
