/*
 * Shows an event's progress panel: a title, an adventures box and an achievements box side by
 * side, a wider champion box below them, and a progress bar under all three. Resize only stores
 * the size. Init hands the event to each box, collects the achievement icon boxes, computes the
 * bar and then lays out with the stored size, so Resize must come first. Every Update polls the
 * user's achievement state for icons not yet known to be unlocked. It re-inits any that have
 * flipped and refreshes the bar when any did.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.Event.ContentDisplays;
using CrusadersGame.GameUtils;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.Event
{
	public class EventSummaryPanel : Drawable
	{
		private SpecialEventHandler specialEvent;

		private int currentWidth, currentHeight;						// most recent width passed to Resize

		// controls
		private Drawable background = new Drawable("ContainerBox1");
		private Drawable titleText = new Drawable();

		private EventAdventureDisplay adventuresBox = new EventAdventureDisplay();
		private EventAchievementDisplay achievementsBox = new EventAchievementDisplay();
		private EventChampionDisplay championBox = new EventChampionDisplay();
		private EventProgressBar progressBar = new EventProgressBar();

		//used to lapse achievements
		private List<EventContentIconBox> achievements = new List<EventContentIconBox>();
		/// <summary>
		/// IDs already known to be unlocked; an ID is added once and every later poll skips it.
		/// </summary>
		private HashSet<int> unlockedAchievements = new HashSet<int>();

		public EventSummaryPanel()
		{
			background.NineRect = Drawable.DefaultNineRect;

			titleText.Tint = SpecialEventDialog.BoxTitleColor;
			titleText.SetText("PROGRESS", SpecialEventDialog.BoxTitleFont, "left", 1.0f);
			if (GameSettings.IsConsole)
			{
				// Console builds keep the same text and alignment but switch to the Tiamat12 font.
				titleText.SetText(titleText.GetText(), "Tiamat12", titleText.GetAlignment(), 1f);
			}

			addChild(background);
			addChild(titleText);

			addChild(adventuresBox);
			addChild(achievementsBox);
			addChild(championBox);
			addChild(progressBar);

			isGamepadTraversible = true;
		}

		public void Resize(int width, int height)
		{
			currentWidth = width;
			currentHeight = height;
		}

		public void Init(SpecialEventHandler specialEvent)
		{
			this.specialEvent = specialEvent;

			adventuresBox.Init(specialEvent);
			achievementsBox.Init(specialEvent);
			championBox.Init(specialEvent);


			InitializeAchievements();
			RefreshProgressBar();

			// Lays out with whatever Resize last stored; if Resize was never called, both values
			// are zero.
			Layout(currentWidth, currentHeight);
		}

		/// <summary>
		/// Sums the completed count (First) and the total count (Second) from the three boxes and
		/// gives the bar their ratio: 3 of 4 adventures, 5 of 10 achievements and 0 of 2 champion
		/// boxes give 8 / 16 = 0.5.
		/// </summary>
		public void RefreshProgressBar()
		{
			int totalCount = 0, completedCount = 0;
			Pair<int, int> checkResult;

			checkResult = adventuresBox.CheckBoxesForCompletion();
			completedCount += checkResult.First;
			totalCount += checkResult.Second;

			checkResult = achievementsBox.CheckBoxesForCompletion();
			completedCount += checkResult.First;
			totalCount += checkResult.Second;

			checkResult = championBox.CheckBoxesForCompletion();
			completedCount += checkResult.First;
			totalCount += checkResult.Second;

			progressBar.Init(((float) completedCount) / ((float) totalCount), string.Empty);
		}

		private void Layout(int width, int height)
		{
			int boxSpacing = 10;
			// The side margin is half the width left outside DescTextCenterPercent. At the
			// dialog's 774 width and 0.925 that is (int)(774 × 0.075 = 58.05) = 58, halved to 29,
			// so the champion box gets 774 − 58 = 716.
			int sidesSpacing = 0;
			background.Width = width;
			background.Height = height;

			// make content boxes
			sidesSpacing = (int) ((width * (1.0f - SpecialEventDialog.DescTextCenterPercent))) / 2;

			// layout content
			int boxWidth = 345;
			// The adventure and achievement boxes get a fixed 345 × 115 whatever the panel width.
			// The achievements box is then right-aligned against the same side margin.
			int boxHeight = 115;
			adventuresBox.Layout(boxWidth, boxHeight);
			achievementsBox.Layout(boxWidth, boxHeight);

			int boxWidthChampion = width - (2 * sidesSpacing);
			int boxHeightChampion = 135;
			championBox.Layout(boxWidthChampion, boxHeightChampion);

			// The title is centred across the stored width and placed 6 short of the currentHeight
			// edge, on the side opposite the boxes, which start at boxSpacing.
			titleText.X = (currentWidth - titleText.TextWidth) / 2.0f;
			titleText.Y = currentHeight - titleText.TextHeight - 6;

			adventuresBox.X = sidesSpacing;
			adventuresBox.Y = boxSpacing;
			achievementsBox.X = background.X + background.Width - achievementsBox.Width - sidesSpacing;
			achievementsBox.Y = adventuresBox.Y;
			championBox.X = sidesSpacing;
			// The champion box stacks one spacing past the adventures box, and the progress bar
			// sits half a spacing (integer 5) past the champion box.
			championBox.Y = adventuresBox.Y + adventuresBox.Height + boxSpacing;

			// layout progress bar
			progressBar.X = (currentWidth - progressBar.FixedWidth) / 2;

			progressBar.Y = championBox.Y + championBox.Height + boxSpacing / 2;

		}

		public void Update(float timeElapsed)
		{
			CheckAllAchievementsForUpdate();
		}


		#region - Achievement Lapsing -

		/// <summary>
		/// Rebuilds the watch list from the achievement-type icon boxes of both the achievements
		/// and champion displays. It seeds unlockedAchievements with those already unlocked, so
		/// later polls never re-init them as new unlocks.
		/// </summary>
		private void InitializeAchievements()
		{
			// clear
			achievements.Clear();
			unlockedAchievements.Clear();

			// load achievements
			foreach (EventContentIconBox box in achievementsBox.GetBoxes(EventContentDisplay.BoxType.Achievement))
			{
				achievements.Add(box);
			}
			foreach (EventContentIconBox box in championBox.GetBoxes(EventContentDisplay.BoxType.Achievement))
			{
				achievements.Add(box);
			}

			// seed already unlocked achievements
			foreach (EventContentIconBox box in achievements)
			{
				// Boxes with no def, or whose def is not an AchievementDef, are never watched for
				// unlocks.
				if (box.Def == null)
				{
					continue;
				}

				AchievementDef achievementDef = box.Def as AchievementDef;
				if (achievementDef != null && CrusadersGame.User.UserData.Instance.AchievementHandler.IsAchievementUnlocked(achievementDef.ID))
				{
					unlockedAchievements.Add(achievementDef.ID);
				}
			}
		}

		/// <summary>
		/// Runs on each Update. The bar is refreshed at most once per pass, even when several
		/// achievements unlock together.
		/// </summary>
		private void CheckAllAchievementsForUpdate()
		{
			bool refreshProgressBar = false;
			foreach (EventContentIconBox box in achievements)
			{
				if (box.Def == null)
				{
					continue;
				}

				AchievementDef achievementDef = box.Def as AchievementDef;
				if (achievementDef == null)
				{
					continue;
				}

				// if it's already unlocked ignore it
				if (unlockedAchievements.Contains(achievementDef.ID))
				{
					continue;
				}

				if (CrusadersGame.User.UserData.Instance.AchievementHandler.IsAchievementUnlocked(achievementDef.ID))
				{
					// Re-inits the box from its def now that the handler reports the achievement
					// unlocked.
					box.Init(achievementDef);
					refreshProgressBar = true;

					unlockedAchievements.Add(achievementDef.ID);
				}
				// Tooltips refresh on each pass for every box still being watched, including one
				// that just unlocked; boxes recorded on earlier passes are skipped before this
				// point.
				box.RefreshTooltip();
			}

			if (refreshProgressBar)
			{
				RefreshProgressBar();
			}
		}

		/// <summary>
		/// Gamepad focus for this panel starts in the champion box.
		/// </summary>
		public IGamepadElement GetDefaultGamepadElement()
		{
			return championBox.GetDefaultGamepadElement();
		}
		
		#endregion
	}
}
