/*
 * Holds the game screen's layout switches as static fields, so all code reads one shared,
 * process-wide set of values rather than per-instance state. The four SetFor methods are presets
 * that overwrite many of these fields at once. Whichever preset runs last wins, and any field a
 * preset does not assign keeps the value it had before. Until a preset runs, the field
 * initializers apply, and these match no preset exactly: LargeHeroBox, ShowStatsTab, ShowAdBuff
 * and MobileMissions, for example, start false, while the desktop preset sets them true.
 * BottomBarTabHeight is computed on each read, so it follows later changes to LargeBottomBarTabs.
 */
using UnityEngine;

namespace CrusadersGame.GameScreen
{
	/// <summary>
	/// Every member is static, so an instance carries no state of its own, and the empty
	/// constructor does no setup.
	/// </summary>
	public class UISettings
	{
		/// <summary>
		/// None of the four presets assigns this field, so calling them never changes it.
		/// </summary>
		public static bool CondensibleHeroes = false;
		public static bool LargeHeroBox = false;
		public static bool NarrowBottomBar = false;
		public static bool ShowBuffBar = true;
		public static bool ShowBuffSelectButton = false;
		public static bool CondensedDPSDisplay = false;
		public static bool ShowAbilitySelectButton = false;
		public static bool ShowSettingsSelectButton = false;
		/// <summary>
		/// No preset assigns this either, so it keeps its initializer value of true across preset
		/// calls.
		/// </summary>
		public static bool ShowTopBarMenuButtons = true;
		public static bool ShowTopBarBackground = true;
		public static bool CondensedMapDisplay = false;
		public static bool CondensedQuestDisplay = false;
		public static bool BottomBarHideable = false;
		public static bool LargeBottomBarTabs = false;
		public static bool ShowChestTab = false;
		public static bool ShowTrinketsTab = false;
		public static bool ShowInventoryTab = true;
		public static bool ShowAbilityTab = false;
		public static bool ShowStatsTab = false;
		public static bool ShowAchieveTab = false;
		public static bool ShowAchieveStatsTab = false;
		/// <summary>
		/// The desktop, console and web presets choose Ultimates and the mobile preset chooses
		/// None, so no preset selects Abilities.
		/// </summary>
		public static ActionBarMode ActionBar = ActionBarMode.Ultimates;
		/// <summary>
		/// Every preset writes 200 here, the same as the initializer, so presets leave the height
		/// as it started.
		/// </summary>
		public static int BottomBarHeight = 200;
		public static bool ShortBottomBar = false;
		public static bool CondensedDailyQuestBox = false;
		public static bool MobileStyleObjectiveDisplay = false;
		public static bool LargeShopDialog = false;
		public static bool ShowLevelMutliplesButton = false;
		public static bool MobileStyleCampaignSelect = false;
		public static bool LargeHeroPortrait = false;
		public static bool MobileFormation = false;
		public static bool LargeHeroInfoBox = false;
		public static bool MobileStyleNotifications = false;
		public static bool MobileStyleProTips = false;
		public static bool MobileStyleOpenChest = false;
		public static bool LargeBuffDialog = false;
		public static bool MobileChangeLog = false;
		public static bool LargeCreditsDialog = false;
		public static bool CondensedHeroPanel = false;
		public static bool ShowAdBuff = false;
		public static bool UseLargeMessageBox = false;
		public static bool DedicatedMaxLevelButton = false;
		public static bool MobileStyleTalentButtons = false;
		public static bool MobileCampaignWindow = false;
		public static bool LargeChangeLogFont = false;
		public static bool MobileDailyQuestNofication = false;
		public static bool MobileDailyQuestList = false;
		public static bool MobileMissions = false;
		/// <summary>
		/// These three flags have no initializer and so start false. No preset assigns
		/// ConsoleTopBar or ConsoleBottomBar, and only the desktop and console presets assign
		/// UseGamepad.
		/// </summary>
		public static bool ConsoleTopBar;
	    public static bool ConsoleBottomBar;
		public static bool UseGamepad;


		public UISettings()
		{

		}

	    /// <summary>
	    /// Returns 70 when LargeBottomBarTabs is true and 30 otherwise. Every preset sets
	    /// LargeBottomBarTabs false, so this reads 30 right after any preset call.
	    /// </summary>
	    public static float BottomBarTabHeight { get { return LargeBottomBarTabs ? 70 : 30; } }

		public enum ActionBarMode
		{
			None,
			Abilities,
			Ultimates
		}

		/// <summary>
		/// The desktop preset differs from the web preset only in setting LargeHeroBox true and
		/// UseGamepad false. It differs from the console preset only in UseGamepad.
		/// </summary>
		public static void SetForDesktop()
		{
			LargeHeroBox = true;
			ShowBuffBar = true;
			ShowBuffSelectButton = false;
			CondensedDPSDisplay = false;
			ShowAbilitySelectButton = false;
			ShowSettingsSelectButton = false;
			ShowTopBarBackground = true;
			CondensedMapDisplay = false;
			CondensedQuestDisplay = false;
			BottomBarHideable = false;
			LargeBottomBarTabs = false;
			ShowChestTab = false;
			ShowTrinketsTab = false;
			ShowInventoryTab = true;
			ShowAbilityTab = false;
			ActionBar = ActionBarMode.Ultimates;
			BottomBarHeight = 200;
			ShortBottomBar = false;
			ShowAchieveTab = true;
			ShowAchieveStatsTab = false;
			ShowStatsTab = true;
			CondensedDailyQuestBox = false;
			MobileStyleObjectiveDisplay = false;
			LargeShopDialog = false;
			ShowLevelMutliplesButton = false;
			MobileStyleCampaignSelect = false;
			LargeHeroPortrait = false;
			MobileFormation = false;
			LargeHeroInfoBox = false;
			MobileStyleNotifications = false;
			MobileStyleProTips = false;
			MobileStyleOpenChest = false;
			LargeBuffDialog = false;
			MobileChangeLog = false;
			LargeCreditsDialog = false;
			CondensedHeroPanel = false;
			ShowAdBuff = true;
			UseLargeMessageBox = false;
			DedicatedMaxLevelButton = true;
			MobileStyleTalentButtons = false;
			MobileCampaignWindow = false;
			LargeChangeLogFont = false;
			MobileDailyQuestNofication = false;
			MobileDailyQuestList = false;
			MobileMissions = true;
			UseGamepad = false;
		}
        /// <summary>
        /// The console preset matches the desktop preset except that UseGamepad is set true.
        /// Setting it first makes no difference, since nothing here reads the fields.
        /// </summary>
        public static void SetForConsole()
        {
            UseGamepad = true;
            LargeHeroBox = true;
            ShowBuffBar = true;
            ShowBuffSelectButton = false;
            CondensedDPSDisplay = false;
            ShowAbilitySelectButton = false;
            ShowSettingsSelectButton = false;
            ShowTopBarBackground = true;
            CondensedMapDisplay = false;
            CondensedQuestDisplay = false;
            BottomBarHideable = false;
            LargeBottomBarTabs = false;
            ShowChestTab = false;
            ShowTrinketsTab = false;
            ShowInventoryTab = true;
            ShowAbilityTab = false;
            ActionBar = ActionBarMode.Ultimates;
            BottomBarHeight = 200;
            ShortBottomBar = false;
            ShowAchieveTab = true;
            ShowAchieveStatsTab = false;
            ShowStatsTab = true;
            CondensedDailyQuestBox = false;
            MobileStyleObjectiveDisplay = false;
            LargeShopDialog = false;
            ShowLevelMutliplesButton = false;
            MobileStyleCampaignSelect = false;
            LargeHeroPortrait = false;
            MobileFormation = false;
            LargeHeroInfoBox = false;
            MobileStyleNotifications = false;
            MobileStyleProTips = false;
            MobileStyleOpenChest = false;
            LargeBuffDialog = false;
            MobileChangeLog = false;
            LargeCreditsDialog = false;
            CondensedHeroPanel = false;
            ShowAdBuff = true;
            UseLargeMessageBox = false;
            DedicatedMaxLevelButton = true;
            MobileStyleTalentButtons = false;
            MobileCampaignWindow = false;
            LargeChangeLogFont = false;
            MobileDailyQuestNofication = false;
            MobileDailyQuestList = false;
            MobileMissions = true;
        }
		/// <summary>
		/// The web preset uses the desktop values except that LargeHeroBox is false. It leaves
		/// UseGamepad untouched, so calling it after SetForConsole keeps the gamepad flag true.
		/// </summary>
		public static void SetForWeb()
		{
			LargeHeroBox =false;
			ShowBuffBar = true;
			ShowBuffSelectButton = false;
			CondensedDPSDisplay = false;
			ShowAbilitySelectButton = false;
			ShowSettingsSelectButton = false;
			ShowTopBarBackground = true;
			CondensedMapDisplay = false;
			CondensedQuestDisplay = false;
			BottomBarHideable = false;
			LargeBottomBarTabs = false;
			ShowChestTab = false;
			ShowTrinketsTab = false;
			ShowInventoryTab = true;
			ShowAbilityTab = false;
			ActionBar = ActionBarMode.Ultimates;
			BottomBarHeight = 200;
			ShortBottomBar = false;
			ShowAchieveTab = true;
			ShowAchieveStatsTab = false;
			ShowStatsTab = true;
			CondensedDailyQuestBox = false;
			MobileStyleObjectiveDisplay = false;
			LargeShopDialog = false;
			ShowLevelMutliplesButton = false;
			MobileStyleCampaignSelect = false;
			LargeHeroPortrait = false;
			MobileFormation = false;
			LargeHeroInfoBox = false;
			MobileStyleNotifications = false;
			MobileStyleProTips = false;
			MobileStyleOpenChest = false;
			LargeBuffDialog = false;
			MobileChangeLog = false;
			LargeCreditsDialog = false;
			CondensedHeroPanel = false;
			ShowAdBuff = true;
			UseLargeMessageBox = false;
			DedicatedMaxLevelButton = true;
			MobileStyleTalentButtons = false;
			MobileCampaignWindow = false;
			LargeChangeLogFont = false;
			MobileDailyQuestNofication = false;
			MobileDailyQuestList = false;
			MobileMissions = true;
		}

		/// <summary>
		/// The mobile preset turns on the condensed, large and mobile-style variants and hides the
		/// top-bar background and the buff bar. It swaps the inventory, achievement and stats tabs
		/// for the chest, trinkets, ability and achievement-stats tabs. Like the web preset, it
		/// does not assign UseGamepad.
		/// </summary>
		public static void SetForMobile()
		{
			LargeHeroBox = false;
			BottomBarHeight = 200;
			ShortBottomBar = false;
			LargeBottomBarTabs = false;
			ShowBuffBar = false;
			ShowBuffSelectButton = true;
			CondensedDPSDisplay = true;
			ShowAbilitySelectButton = false;
			ShowSettingsSelectButton = true;
			ShowTopBarBackground = false;
			CondensedMapDisplay = true;
			CondensedQuestDisplay = true;
			BottomBarHideable = false;
			ShowChestTab = true;
			ShowTrinketsTab = true;
			ShowInventoryTab = false;
			ShowAbilityTab = true;
			ActionBar = ActionBarMode.None;
			ShowAchieveStatsTab = true;
			ShowAchieveTab = false;
			ShowStatsTab = false;
			
			CondensedDailyQuestBox = true;
			MobileStyleObjectiveDisplay = true;
			LargeShopDialog = true;
			ShowLevelMutliplesButton = true;
			MobileStyleCampaignSelect = true;
			LargeHeroPortrait = true;
			MobileFormation = true;
			LargeHeroInfoBox = true;
			MobileStyleNotifications = true;
			MobileStyleProTips = true;
			MobileStyleOpenChest = true;
			LargeBuffDialog = true;
			MobileChangeLog = true;
			LargeCreditsDialog = true;
			CondensedHeroPanel = true;
			// Mobile is the only preset that turns off the ad buff and the dedicated max-level
			// button while turning on the level-multiples button.
			ShowAdBuff = false;
			UseLargeMessageBox = true;
			DedicatedMaxLevelButton = false;
			MobileStyleTalentButtons = true;
			MobileCampaignWindow = true;
			LargeChangeLogFont = true;
			MobileDailyQuestNofication = true;
			MobileDailyQuestList = true;
			MobileMissions = true;
		}
	}
}
