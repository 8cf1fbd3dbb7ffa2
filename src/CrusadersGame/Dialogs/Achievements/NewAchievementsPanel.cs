/*
 * Builds and maintains a filtered, grouped list of achievements for a scroll window. Init stores
 * the controller and calls SortAchievements, which groups the achievement defines by stat once and
 * caches that grouping. It then filters them and regroups the chosen ones by category, with a
 * header entry (ID -1) before each group; UpdateAchievements hands the result to the scroll
 * window, which draws rows from the two object pools. Header sizes come from numColumns and
 * itemPaddingX, which Layout sets. An achievement-unlocked event rebuilds the list with the
 * current filter, and Update refreshes the visible rows' text every three seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Achievements
{
	public class NewAchievementsPanel : Drawable
	{
		public enum Showing
		{
			All,
			Unlocked,
			Locked,
			Events
		}

		private CrusadersGameController controller;

		private ScrollWindow<AchievementDef> scrollWindow = new ScrollWindow<AchievementDef>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, 2);

		private ObjectPool<AchievementsListItem> itemPool = new ObjectPool<AchievementsListItem>();

		private ObjectPool<AchievementsListHeader> headerPool = new ObjectPool<AchievementsListHeader>();

		/// <summary>
		/// Flat display order handed to the scroll window: after SortAchievements it holds category
		/// groups, each led by a header def with ID -1, with the "Other" group last.
		/// </summary>
		private List<AchievementDef> showAchievements = new List<AchievementDef>();

		private Action ReInitialize;

		private Action<int, double> UpdateCompletionText;

		private int numCompleted;

		private double earnedBonus;

		private const int item_x_pad = 0;

		private const int item_y_pad = 0;

		/// <summary>
		/// Maps an AchievementStatName to its slot in categorizedAchievements; built once and
		/// reused by every later sort.
		/// </summary>
		private Dictionary<string, int> indexByStat;

		/// <summary>
		/// One list per stat, each ordered by RequiredAchievementValue and indexed through
		/// indexByStat.
		/// </summary>
		private List<List<AchievementDef>> categorizedAchievements;

		private Showing currentlyShowing;

		private Drawable listItemsParent;

		/// <summary>
		/// Guards Init so the unlock handler is attached to the event dispatcher only once per
		/// panel.
		/// </summary>
		private bool achieveUnlockListenerAdded;

		private int numColumns;

		private int itemPaddingX;

		private const float update_time = 3f;

		private float timeSinceUpdate;

		public ScrollBar ScrollBar => scrollWindow.ScrollBar;

		public ScrollWindow<AchievementDef> ScrollWindow => scrollWindow;

		public NewAchievementsPanel(Action ReInitialize, Action<int, double> UpdateCompletionText)
		{
			this.ReInitialize = ReInitialize;
			this.UpdateCompletionText = UpdateCompletionText;
			addChild(scrollWindow);
			scrollWindow.DisplayItemSource = GetListItem;
			scrollWindow.DisplayItemReturn = ReturnListItem;
		}

		/// <summary>
		/// Refills the scroll window from showAchievements. Headers span the whole row, so with 3
		/// columns and 37 px gaps a header is 3 * FixedWidth + 74 wide, and they are 45% of an
		/// item's height.
		/// </summary>
		public void UpdateAchievements()
		{
			scrollWindow.Clear();
			int itemWidth = AchievementsListItem.FixedWidth;
			int itemHeight = (GameSettings.IsConsole ? AchievementsListItem.ConsoleFixedHeight : AchievementsListItem.FixedHeight);
			int headerWidth = AchievementsListItem.FixedWidth * numColumns + itemPaddingX * (numColumns - 1);
			int headerHeight = (int)((GameSettings.IsConsole ? AchievementsListItem.ConsoleFixedHeight : AchievementsListItem.FixedHeight) * 0.45f);
			foreach (AchievementDef showAchievement in showAchievements)
			{
				if (showAchievement.ID == -1)
				{
					scrollWindow.AddHeader(showAchievement, headerWidth, headerHeight);
				}
				else
				{
					scrollWindow.AddItem(showAchievement, itemWidth, itemHeight);
				}
			}
		}

		/// <summary>
		/// Called by the scroll window when a row is released; the type test sends the row back to
		/// the pool it came from.
		/// </summary>
		private void ReturnListItem(Drawable returnItem)
		{
			if (returnItem is AchievementsListHeader)
			{
				headerPool.ReturnObject(returnItem as AchievementsListHeader);
			}
			else
			{
				itemPool.ReturnObject(returnItem as AchievementsListItem);
			}
		}

		/// <summary>
		/// Called by the scroll window for each row it displays; ID -1 marks a header def from
		/// GetNewHeaderDef, which is sized the same way as in UpdateAchievements.
		/// </summary>
		private Drawable GetListItem(AchievementDef def)
		{
			if (def.ID == -1)
			{
				AchievementsListHeader header = headerPool.GetNextObject();
				header.Init(def.Name, AchievementsListItem.FixedWidth * numColumns + itemPaddingX * (numColumns - 1), (int)((GameSettings.IsConsole ? AchievementsListItem.ConsoleFixedHeight : AchievementsListItem.FixedHeight) * 0.45f));
				return header;
			}
			AchievementsListItem item = itemPool.GetNextObject();
			item.Init(def, controller);
			return item;
		}

		/// <summary>
		/// Reads the percentage after the comma in an effect string, so "x,25" gives 25. Strings
		/// without exactly one comma, or with a number that will not parse, give 0.
		/// </summary>
		private double GetDpsBoostFromEffect(string effect)
		{
			double result = 0.0;
			string[] parts = effect.Split(',');
			if (parts.Length == 2)
			{
				double.TryParse(parts[1], out result);
			}
			return result;
		}

		/// <summary>
		/// Filters the cached stat groups into showAchievements, counts the unlocked achievements,
		/// and compounds their bonus; both totals are reported through UpdateCompletionText.
		/// </summary>
		private void SortAchievements(IEnumerable<AchievementDef> achievements, Showing showing)
		{
			currentlyShowing = showing;
			if (indexByStat == null || categorizedAchievements == null)
			{
				CategorizeAllAchievements(achievements);
			}
			showAchievements.Clear();
			numCompleted = 0;
			// Bonuses compound: unlocked effects of 10 and 20 give 1.10 * 1.20 = 1.32, which is
			// reported as 32.
			earnedBonus = 1.0;
			foreach (List<AchievementDef> category in categorizedAchievements)
			{
				foreach (AchievementDef def in category)
				{
					bool unlocked = controller.UserData.AchievementHandler.IsAchievementUnlocked(def.ID);
					bool isEvent = def.GetEventID().HasValue;
					if (unlocked)
					{
						numCompleted++;
						earnedBonus *= 1.0 + GetDpsBoostFromEffect(def.BaseEffectString) / 100.0;
					}
					bool showAll = showing == Showing.All && !isEvent;
					bool showLocked = showing == Showing.Locked && !unlocked && !isEvent;
					bool showUnlocked = showing == Showing.Unlocked && unlocked && !isEvent;
					bool showEvent = showing == Showing.Events && isEvent;
					// Hidden achievements appear only once they are unlocked.
					bool hidden = def.Properties.ContainsKey("hidden");
					if ((showAll || showLocked || showUnlocked || showEvent) && (unlocked || !hidden))
					{
						showAchievements.Add(def);
					}
					// Each stat group is walked only up to its first locked entry, so at most one
					// locked achievement per stat is shown, and entries after it are neither shown
					// nor counted.
					if (!controller.UserData.AchievementHandler.IsAchievementUnlocked(def.ID))
					{
						break;
					}
				}
			}
			if (UpdateCompletionText != null)
			{
				UpdateCompletionText(numCompleted, (earnedBonus - 1.0) * 100.0);
			}
			CategorizeSortedAchievements(showing);
		}

		/// <summary>
		/// Regroups showAchievements by Category and puts a header def before each group. The
		/// "Other" group, including its header (whose Category is also "Other"), is moved to the
		/// end.
		/// </summary>
		private void CategorizeSortedAchievements(Showing showing)
		{
			// For events the list is reversed before grouping and each group is reversed back
			// afterwards, with its header moved to the front. Groups therefore come out in reverse
			// order of first appearance while each keeps its own order: [A1, A2, B1] becomes [hB,
			// B1, hA, A1, A2].
			if (showing == Showing.Events)
			{
				showAchievements.Reverse();
			}
			Dictionary<string, List<AchievementDef>> byCategory = new Dictionary<string, List<AchievementDef>>();
			foreach (AchievementDef showAchievement in showAchievements)
			{
				if (!byCategory.ContainsKey(showAchievement.Category))
				{
					byCategory.Add(showAchievement.Category, new List<AchievementDef>());
					byCategory[showAchievement.Category].Add(GetNewHeaderDef(showAchievement.Category));
				}
				byCategory[showAchievement.Category].Add(showAchievement);
			}
			if (showing == Showing.Events)
			{
				foreach (KeyValuePair<string, List<AchievementDef>> pair in byCategory)
				{
					pair.Value.Reverse();
					AchievementDef header = pair.Value.Last();
					pair.Value.Remove(header);
					pair.Value.Insert(0, header);
				}
			}
			List<AchievementDef> otherAchievements = new List<AchievementDef>();
			showAchievements.Clear();
			foreach (List<AchievementDef> categoryList in byCategory.Values)
			{
				foreach (AchievementDef def in categoryList)
				{
					if (def.Category == "Other")
					{
						otherAchievements.Add(def);
					}
					else
					{
						showAchievements.Add(def);
					}
				}
			}
			foreach (AchievementDef def in otherAchievements)
			{
				showAchievements.Add(def);
			}
		}

		/// <summary>
		/// Header entries are plain defs with ID -1, the marker that GetListItem and
		/// UpdateAchievements test for.
		/// </summary>
		private AchievementDef GetNewHeaderDef(string title)
		{
			return new AchievementDef
			{
				Name = title,
				Category = title,
				ID = -1
			};
		}

		private void CategorizeAllAchievements(IEnumerable<AchievementDef> achievements)
		{
			indexByStat = new Dictionary<string, int>();
			categorizedAchievements = new List<List<AchievementDef>>();
			// This preset order fixes the group order: these stats take slots 0 to 13, and any
			// other stat name gets the next slot when it is first met in
			// SortAllAchievementsCategorically.
			indexByStat.Add("recentlyUnlocked", indexByStat.Count);
			indexByStat.Add("Clicks", indexByStat.Count);
			indexByStat.Add("GoldGainedAcrossAllResets", indexByStat.Count);
			indexByStat.Add("HighestGoldHoardedEver", indexByStat.Count);
			indexByStat.Add("HighestAreaCompletedEver", indexByStat.Count);
			indexByStat.Add("MonsterKills", indexByStat.Count);
			indexByStat.Add("BossKills", indexByStat.Count);
			indexByStat.Add("MostHeroesUnlocked", indexByStat.Count);
			indexByStat.Add("TotalHeroLevelsAcrossAllResets", indexByStat.Count);
			indexByStat.Add("TreasureChestsOpened", indexByStat.Count);
			indexByStat.Add("RareChestsOpened", indexByStat.Count);
			indexByStat.Add("Resets", indexByStat.Count);
			indexByStat.Add("AchievementsUnlocked", indexByStat.Count);
			indexByStat.Add("HighestDPSEver", indexByStat.Count);
			// Creates one empty list per preset slot so the list indexes match indexByStat.
			while (categorizedAchievements.Count < indexByStat.Count)
			{
				categorizedAchievements.Add(new List<AchievementDef>());
			}
			SortAllAchievementsCategorically(achievements);
		}

		private void SortAllAchievementsCategorically(IEnumerable<AchievementDef> achievements)
		{
			foreach (AchievementDef achievement in achievements)
			{
				if (!indexByStat.ContainsKey(achievement.AchievementStatName))
				{
					indexByStat.Add(achievement.AchievementStatName, categorizedAchievements.Count);
					categorizedAchievements.Add(new List<AchievementDef>());
				}
				categorizedAchievements[indexByStat[achievement.AchievementStatName]].Add(achievement);
			}
			foreach (List<AchievementDef> category in categorizedAchievements)
			{
				// Orders each stat's achievements by RequiredAchievementValue through
				// Utils.DoubleSort; the first-locked cutoff in SortAchievements follows this
				// order.
				category.Sort(new Comparison<AchievementDef>((AchievementDef a, AchievementDef b) => Utils.DoubleSort(a.RequiredAchievementValue, b.RequiredAchievementValue)));
			}
		}

		/// <summary>
		/// Refreshes the text of every visible achievement row. The rows' parent is found by
		/// FindListItemParent and cached; if no row exists yet, the search returns the panel
		/// itself, and the method logs an error and returns.
		/// </summary>
		private void UpdateCounters()
		{
			if (listItemsParent == null)
			{
				listItemsParent = FindListItemParent();
				if (listItemsParent == this)
				{
					Debug.LogError("Could not find AchievementsListItem parent drawable!");
					return;
				}
			}
			foreach (Drawable child in listItemsParent.GetAllChildren())
			{
				AchievementsListItem achievementsListItem = child as AchievementsListItem;
				if (achievementsListItem != null && !achievementsListItem.IsHeader)
				{
					achievementsListItem.UpdateText();
				}
			}
		}

		/// <summary>
		/// Searches three levels under the scroll window for the first achievement row and returns
		/// its parent, or returns the panel itself when none is found.
		/// </summary>
		private Drawable FindListItemParent()
		{
			foreach (Drawable child in scrollWindow.GetAllChildren())
			{
				foreach (Drawable grandChild in child.GetAllChildren())
				{
					foreach (Drawable greatGrandChild in grandChild.GetAllChildren())
					{
						if (greatGrandChild is AchievementsListItem && greatGrandChild.HasParent)
						{
							return greatGrandChild.Parent;
						}
					}
				}
			}
			return this;
		}

		/// <summary>
		/// Re-runs the filter with the current Showing value, refills the scroll window, then lets
		/// the owner reinitialize through the ReInitialize callback.
		/// </summary>
		private void RebuildList()
		{
			SortAchievements(CrusadersGameDataSet.Instance.AchievementDefines.Values, currentlyShowing);
			UpdateAchievements();
			if (ReInitialize != null)
			{
				ReInitialize();
			}
		}

		/// <summary>
		/// Handler for the dispatcher's unlock event: it rebuilds the list so the new unlock moves
		/// into place, refreshes the counters, and plays the sound unless a tutorial is running.
		/// </summary>
		private void AchievementUnlocked(ActiveCampaignData activeCampaign, AchievementDef def)
		{
			RebuildList();
			UpdateCounters();
			if (!controller.TutorialActive)
			{
				SoundPlayer.Instance.PlaySound(19, 0.5f, true);
			}
		}

		/// <summary>
		/// Must run before anything that reads controller, since both SortAchievements and
		/// GetListItem use it.
		/// </summary>
		public void Init(CrusadersGameController controller, Showing showType)
		{
			this.controller = controller;
			SortAchievements(CrusadersGameDataSet.Instance.AchievementDefines.Values, showType);
			UpdateAchievements();
			if (!achieveUnlockListenerAdded)
			{
				controller.ActiveCampaignData.EventDispatcher.AchievementUnlocked += AchievementUnlocked;
				achieveUnlockListenerAdded = true;
			}
		}

		/// <summary>
		/// Fits as many fixed-width columns as the width allows after the scrollbar and a 5 px
		/// margin, and spreads the leftover space as gaps. Width 1000, a 20 px scrollbar and 300 px
		/// items give 975 px, 3 columns and (975 - 900) / 2 = 37 px gaps; vertical gaps are scaled
		/// by the item's height-to-width ratio.
		/// </summary>
		public void Layout(int width, int height)
		{
			int availableWidth = (int)(width - ScrollBar.Width - 5f);
			numColumns = availableWidth / AchievementsListItem.FixedWidth;
			// Keeps at least one column even when the area is narrower than an item; the gaps then
			// stay 0.
			numColumns = Math.Max(numColumns, 1);
			itemPaddingX = 0;
			if (numColumns > 1)
			{
				itemPaddingX = (int)((float)(availableWidth - numColumns * AchievementsListItem.FixedWidth) / (float)(numColumns - 1));
			}
			float aspect = (float)AchievementsListItem.FixedHeight / (float)AchievementsListItem.FixedWidth;
			int itemPaddingY = (int)(itemPaddingX * aspect);
			scrollWindow.Layout(width, height, numColumns, new Vector2(itemPaddingX, itemPaddingY), false);
			// Redraws the mask sprite as a black box matching the mask's new size.
			scrollWindow.Mask.GetSprite().SetAsBox((int)scrollWindow.Mask.Width, (int)scrollWindow.Mask.Height, Color.black, Color.black);
			scrollWindow.X = 0f;
			scrollWindow.Y = 0f;
			scrollWindow.Enabled = true;
		}

		/// <summary>
		/// Accumulates frame time and refreshes the counters once more than 3 seconds have passed;
		/// resetting to 0 drops any excess time.
		/// </summary>
		public void Update(float timeElapsed)
		{
			timeSinceUpdate += timeElapsed;
			if (timeSinceUpdate > 3f)
			{
				UpdateCounters();
				timeSinceUpdate = 0f;
			}
		}

		public void Show(Drawable parentClip)
		{
			parentClip.addChild(this);
		}

		public void Hide()
		{
			if (base.HasParent)
			{
				RemoveFromParent();
			}
		}

		public void SetScrollToTop()
		{
			scrollWindow.SetScrollPercent(0f);
		}

		/// <summary>
		/// A sustained up or down push on either stick scrolls by the stick's magnitude, positive
		/// for up. Returns true when the input was used and false otherwise.
		/// </summary>
		public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
		{
			AxisDirection direction = GamepadUtils.GetDirectionFromVector(vector);
			if (mode == GamepadAxisMode.Sustain && (direction == AxisDirection.Up || direction == AxisDirection.Down))
			{
				switch (axis)
				{
				case GamepadAxis.LeftStick:
				case GamepadAxis.RightStick:
				{
					float amount = ((direction == AxisDirection.Up) ? vector.magnitude : (0f - vector.magnitude));
					scrollWindow.ScrollByGamepad(amount);
					return true;
				}
				}
			}
			return false;
		}
	}
}
