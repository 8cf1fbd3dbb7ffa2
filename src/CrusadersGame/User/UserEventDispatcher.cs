/*
 * Central hub for user-level game notifications: each event is paired with a Fire method that,
 * when at least one handler is subscribed, invokes every handler with the UserData given to the
 * constructor plus any typed payload. Outside code can only subscribe, because C# lets just the
 * declaring class invoke an event, so notifications are raised through the Fire methods. The
 * dispatcher holds no state besides that user reference, so it neither queues, orders nor
 * deduplicates notifications. Ordering between related events, such as a pause and its resume,
 * rests with the callers.
 */
using UnityEngine;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;

namespace CrusadersGame.User{
	/// <summary>
	/// Not sealed, and userData is protected, so a subclass can read the user reference; even a
	/// subclass cannot invoke these events directly and must go through the Fire methods.
	/// </summary>
	public class UserEventDispatcher{
		
		/// <summary>
		/// Every handler signature begins with the UserData that owns this dispatcher; this form is
		/// for the many events that carry no payload.
		/// </summary>
		public delegate void EventHandler(UserData e);
		/// <summary>
		/// The generic overloads differ only by arity, so C# picks the one matching the number of
		/// type arguments; for example EventHandler&lt;int&gt; is the one-payload form used by
		/// ChestsUpdated.
		/// </summary>
		public delegate void EventHandler<T>(UserData e, T data);
		public delegate void EventHandler<T1, T2>(UserData e, T1 data1, T2 data2);
		public delegate void EventHandler<T1, T2, T3>(UserData e, T1 data1, T2 data2, T3 data3);
		/// <summary>
		/// The four-payload form names its type parameters T, T1, T2, T3, but they map in order to
		/// data1 through data4; ResetCurrencyConverted instantiates it as int, int, double, double.
		/// </summary>
		public delegate void EventHandler<T, T1, T2, T3>(UserData e, T data1, T1 data2, T2 data3, T3 data4);

		/// <summary>
		/// These public static strings give snake_case names to events. Nothing in this class reads
		/// them, because each event is raised by its own Fire method rather than looked up by name.
		/// </summary>
		public static string UPGRADEADDED     						="upgrade_added";

		public static string USERLOADED     						="user_loaded";
		public static string USERLOADEDFINAL     					="user_loaded_final";
		
		public static string GAMERESET										="game_reset";
		

		public static string SAVESTARTED     							="save_started";
		public static string SAVEFINISHED     						="save_finished";
		public static string QUESTITEMCOLLECTED						="quest_item_collected";
		public static string CLEARBUFFPANEL     					="clear_buff_panel";
		public static string SHOWHEROPANEL     						="show_hero_panel";
		public static string GRINDTIMEUPDATE							="grind_time_update";
		public static string CHESTDIALOGCLOSED						="chest_dialog_closed";
		public static string WELCOMEDIALOGCLOSED					="welcome_dialog_closed";
		public static string REFRESHNEWITEMSTARS					="refresh_new_item_stars";
		public static string FORMATIONSAVELOADED					="formation_save_loaded";
		public static string FORMATIONCHANGED     				="formation_changed";
		public static string FORMATIONLAYOUTCHANGED				="formation_layout_changed";
		public static string FORMATIONABILITIESCHANGED		="formation_abilities_changed";
		public static string HEROESSWAPPEDEVENT						="hero_swapped_event";
		public static string BENCHEDHERODRAGGED						="benched_hero_dragged";
		public static string HEROBENCHED									="hero_benched";
		public static string HEROUNBENCHED								="hero_unbenched";
		public static string FORMATIONABILITYEFFECTACTIVATED	="formation_ability_effect_activated";
		public static string FORMATIONABILITYEFFECTDEACTIVATED="formation_ability_effect_deactivated";
		public static string REGNERATEFORMATIONABILITIES 		= "regenerate_formation_abilities";
		public static string FORMATIONABILITYBONUSCHANGED			="formation_ability_bonus_changed";
		public static string PLAYERBENCHEDHERO     = "player_benched_hero";
		public static string PLAYERFIELDEDHERO     = "player_fielded_hero";
		public static string FORMATIONFULLWHENADDINGHERO     = "formation_full_when_adding_hero";
		public static string NEWFORMATIONSAVE     				= "new_formation_save";
		public static string SAVESOPENED     							= "saves_opened";
		public static string SAVESCLOSED     							= "saves_closed";
		public static string FORMATIONCOLUMNLOCKTOGGLED		="formation_column_lock_toggled";
		public static string FORMATIONSLOTATTACKERSCHANGED="formation_slot_attackers_changed";

		public static string NORMALCHESTADDED							="normal_chest_added";
		public static string NORMALCHESTSUPDATED					="normal_chests_updated";
		public static string RARECHESTADDED								="rare_chest_added";
		public static string RARECHESTSUPDATED						="rare_chests_updated";
		public static string SKIPPEDCHESTOPEN							="skipped_chest_open";
		public static string BOUGHTNEWCHEST								="bought_new_chest";
		public static string CHESTSUPDATED           			="chests_updated";
		public static string CHESTDIALOG									="chest_dialog";
		public static string LOOTGAINED										="loot_gained";
		
		public static string PICKUPALLGOOBERS							="pickup_all_goobers";
		public static string ABILITYACTIVATED							="ability_activated";
		public static string ABILITYUNLOCKED							="ability_unlocked";
		public static string ABILITYCOOLDOWN							="ability_cooldown";
		public static string ABILITYFINISHED							="ability_finished";
		public static string ACTIVEABILITYPROGRESSED			="active_ability_progressed";
		public static string MONSTERAUTOCLICK							="monster_auto_clicked";
		public static string FORMATIONABILITYUNLOCKED			="formation_ability_unlocked";
		
		public static string BUFFACTIVATED								="buff_activated";
		public static string BUFFCOOLDOWN									="buff_cooldown";
		public static string BUFFEXPIRED									="buff_expired";
		public static string BUFFINVENTORYUPDATED					="buff_inventory_updated";
		public static string BUFFCOOLDOWNINCREASED				="buff_cooldown_increased";
		public static string SECONDSWORTHOFREWARDS				="seconds_worth_of_rewards";
		public static string PAUSEGAME										="pause_game";
		public static string RESUMEGAME										="resume_game";
		public static string PAUSESETTINGSCHANGED					="pause_settings_changed";
		public static string PAUSECOOLDOWN								="pause_cooldown";
		public static string BUFFCLAIMED									="buff_claimed";
		public static string BUFFINVENTORYSHOWN						="buff_inventory_shown";
		
		public static string ABILITYBARSHOWN							="ability_bar_shown";
		public static string TUTORIALCLOSED								="tutorial_closed";
		public static string ADDTUTORIALOPTION						="add_tutorial_option";
		public static string REMOVETUTORIALOPTION					="remove_tutorial_option";
		public static string TUTORIALDONE									="tutorial_done";
		
		public static string SETTINGSOPENED     					="settings_opened";
		public static string SETTINGSCLOSED     					="settings_closed";
		public static string REDRUBIESCHANGED  						="red_rubies_changed";
		
		public static string OBJECTIVECHANGED							="objective_changed";
		public static string CHANGEAREAINDEX							="change_area_index";
		public static string SLEEPINGHEROESCHANGED				="sleeping_heroes_changed";
		
		public static string NEWSLETTER										="newsletter_signup";
		public static string DAILYQUESTSCHANGED						="daily_quests_changed";
		public static string DAILYQUESTUPDATED						="daily_quest_updated";
		
		public static string BLOCKDPSUPDATE								="block_dps_update";
		public static string ALLOWDPSUPDATE								="allow_dps_update";
		
		public static string EVENTTOKENSCHANGED						="event_tokens_changed";
		public static string EVENTDISPLAYTOKENSCHANGED		="event_display_tokens_changed";
		public static string GENERICCHESTUPDATED					="generic_chest_updated";
		public static string GENERICCHESTOPENED						="generic_chest_opened";
		
		public static string TALENTACTIVATED							="talent_activated";
		public static string TALENTDEACTIVATED						="talent_deactivated";
		public static string TALENTLEVELED								="talent_leveled";
		public static string TALENTFEATUREACTIVATED				="talent_feature_activated";
		public static string TALENTFEATUREDEACTIVATED			="talent_feature_deactivated";
		public static string IDOLSCHANGED									="idols_changed";

		/// <summary>
		/// Set by the constructor and passed as the first argument of every event; if it was
		/// constructed with null, every handler receives null.
		/// </summary>
		protected UserData userData;
		
		/// <summary>
		/// Binds the dispatcher to one UserData. No public member changes it afterwards, so every
		/// Fire call reports this user.
		/// </summary>
		public UserEventDispatcher(UserData userData){
			this.userData=userData;
		}
		
		/// <summary>
		/// Carries the UpgradeDef exactly as the caller passed it; a null def reaches handlers
		/// unchecked.
		/// </summary>
		public event EventHandler<UpgradeDef> UpgradeAdded;
		/// <summary>
		/// Handlers run synchronously on the caller's thread, in subscription order. If one throws,
		/// the later handlers are skipped and the exception reaches whoever called Fire.
		/// </summary>
		public void FireUpgradeAdded(UpgradeDef def)
		{
			// With no subscribers the event field is null, and invoking it would throw
			// NullReferenceException. Every Fire method below repeats this same guard.
			if(UpgradeAdded != null)
				UpgradeAdded(userData, def);
		}

		/// <summary>
		/// UserLoaded and UserLoadedFinal are separate events. This class fires neither on its own,
		/// so which comes first is decided wherever FireUserLoaded and FireUserLoadedFinal are
		/// called.
		/// </summary>
		public event EventHandler UserLoaded;
		public void FireUserLoaded()
		{
			if(UserLoaded != null)
				UserLoaded(userData);
		}

		public event EventHandler UserLoadedFinal;
		public void FireUserLoadedFinal()
		{
			if(UserLoadedFinal != null)
				UserLoadedFinal(userData);
		}

		/// <summary>
		/// Firing this does not call UserDataHandler.ResetData or ResetActive; any link between the
		/// reset event and those hooks has to be made by subscribers or callers.
		/// </summary>
		public event EventHandler GameReset;
		public void FireGameReset()
		{
			if(GameReset != null)
				GameReset(userData);
		}

		/// <summary>
		/// Unlike most events here, GameStarted has no matching string constant above. The same is
		/// true of InventoryBuffGained, the found-amount events, CreditsSeen and the reset-upgrade
		/// events.
		/// </summary>
		public event EventHandler GameStarted;
		public void FireGameStarted()
		{
			if(GameStarted != null)
				GameStarted(userData);
		}

		/// <summary>
		/// Nothing here checks that a SaveStarted is followed by a SaveFinished, or that they come
		/// in that order.
		/// </summary>
		public event EventHandler SaveStarted;
		public void FireSaveStarted()
		{
			if(SaveStarted != null)
				SaveStarted(userData);
		}

		/// <summary>
		/// Carries no details, unlike UserDataHandler.SaveFinished, which receives a details
		/// dictionary; handlers of this event get only the user.
		/// </summary>
		public event EventHandler SaveFinished;
		public void FireSaveFinished()
		{
			if(SaveFinished != null)
				SaveFinished(userData);
		}

		public event EventHandler QuestItemCollected;
		public void FireQuestItemCollected()
		{
			if(QuestItemCollected != null)
				QuestItemCollected(userData);
		}
		
		public event EventHandler ClearBuffPanel;
		public void FireClearBuffPanel()
		{
			if(ClearBuffPanel != null)
				ClearBuffPanel(userData);
		}

		public event EventHandler ShowHeroPanel;
		public void FireShowHeroPanel()
		{
			if(ShowHeroPanel != null)
				ShowHeroPanel(userData);
		}

		public event EventHandler GrindTimeUpdate;
		public void FireGrindTimeUpdate()
		{
			if(GrindTimeUpdate != null)
				GrindTimeUpdate(userData);
		}

		public event EventHandler ChestDialogClosed;
		public void FireChestDialogClosed()
		{
			if(ChestDialogClosed != null)
				ChestDialogClosed(userData);
		}
		
		public event EventHandler WelcomeDialogClosed;
		public void FireWelcomeDialogClosed()
		{
			if(WelcomeDialogClosed != null)
				WelcomeDialogClosed(userData);
		}

		public event EventHandler RefreshNewItemStars;
		public void FireRefreshNewItemStars()
		{
			if(RefreshNewItemStars != null)
				RefreshNewItemStars(userData);
		}

		public event EventHandler FormationSaveLoaded;
		public void FireFormationSaveLoaded()
		{
			if(FormationSaveLoaded != null)
				FormationSaveLoaded(userData);
		}

		/// <summary>
		/// Firing FormationChanged does not also raise FormationLayoutChanged or
		/// FormationAbilitiesChanged; callers must fire each change event they intend.
		/// </summary>
		public event EventHandler FormationChanged;
		public void FireFormationChanged()
		{
			if(FormationChanged != null)
				FormationChanged(userData);
		}

		public event EventHandler FormationLayoutChanged;
		public void FireFormationLayoutChanged()
		{
			if(FormationLayoutChanged != null)
				FormationLayoutChanged(userData);
		}

		public event EventHandler FormationAbilitiesChanged;
		public void FireFormationAbilitiesChanged()
		{
			if(FormationAbilitiesChanged != null)
				FormationAbilitiesChanged(userData);
		}

		public event EventHandler HeroSwappedEvent;
		public void FireHeroSwappedEvent()
		{
			if(HeroSwappedEvent != null)
				HeroSwappedEvent(userData);
		}

		public event EventHandler BenchedHeroDragged;
		public void FireBenchedHeroDragged()
		{
			if(BenchedHeroDragged != null)
				BenchedHeroDragged(userData);
		}
		
		/// <summary>
		/// Passes the benched Hero, whereas HeroUnbenched passes nothing, so an unbench listener
		/// cannot tell from the event alone which hero moved.
		/// </summary>
		public event EventHandler<Hero> HeroBenched;
		public void FireHeroBenched(Hero hero)
		{
			if(HeroBenched != null)
				HeroBenched(userData, hero);
		}
		
		public event EventHandler HeroUnbenched;
		public void FireHeroUnbenched()
		{
			if(HeroUnbenched != null)
				HeroUnbenched(userData);
		}

		public event EventHandler FormationAbilityEffectActivated;
		public void FireFormationAbilityEffectActivated()
		{
			if(FormationAbilityEffectActivated != null)
				FormationAbilityEffectActivated(userData);
		}

		public event EventHandler FormationAbilityEffectDeactivated;
		public void FireFormationAbilityEffectDeactivated()
		{
			if(FormationAbilityEffectDeactivated != null)
				FormationAbilityEffectDeactivated(userData);
		}

		public event EventHandler RegenerateFormationAbilities;
		public void FireRegenerateFormationAbilities()
		{
			if(RegenerateFormationAbilities != null)
				RegenerateFormationAbilities(userData);
		}

		public event EventHandler FormationAbilityBonusChanged;
		public void FireFormationAbilityBonusChanged()
		{
			if(FormationAbilityBonusChanged != null)
				FormationAbilityBonusChanged(userData);
		}

		/// <summary>
		/// A separate event from HeroBenched, and it carries no hero; firing one does not raise the
		/// other.
		/// </summary>
		public event EventHandler PlayerBenchedHero;
		public void FirePlayerBenchedHero()
		{
			if(PlayerBenchedHero != null)
				PlayerBenchedHero(userData);
		}

		public event EventHandler PlayerFieldedHero;
		public void FirePlayerFieldedHero()
		{
			if(PlayerFieldedHero != null)
				PlayerFieldedHero(userData);
		}

		public event EventHandler FormationFullWhenAddingHero;
		public void FireFormationFullWhenAddingHero()
		{
			if(FormationFullWhenAddingHero != null)
				FormationFullWhenAddingHero(userData);
		}

		public event EventHandler NewFormationSave;
		public void FireNewFormationSave()
		{
			if(NewFormationSave != null)
				NewFormationSave(userData);
		}

		/// <summary>
		/// No open or closed state is stored, so a SavesClosed without a prior SavesOpened is
		/// delivered the same way.
		/// </summary>
		public event EventHandler SavesOpened;
		public void FireSavesOpened()
		{
			if(SavesOpened != null)
				SavesOpened(userData);
		}

		public event EventHandler SavesClosed;
		public void FireSavesClosed()
		{
			if(SavesClosed != null)
				SavesClosed(userData);
		}

		public event EventHandler FormationColumnLockToggled;
		public void FireFormationColumnLockToggled()
		{
			if(FormationColumnLockToggled != null)
				FormationColumnLockToggled(userData);
		}

		public event EventHandler FormationSlotAttackersChanged;
		public void FireFormationSlotAttackersChanged()
		{
			if(FormationSlotAttackersChanged != null)
				FormationSlotAttackersChanged(userData);
		}

		/// <summary>
		/// The normal and rare chest events are independent of ChestsUpdated and of each other;
		/// firing one never raises another.
		/// </summary>
		public event EventHandler NormalChestAdded;
		public void FireNormalChestAdded()
		{
			if(NormalChestAdded != null)
				NormalChestAdded(userData);
		}

		public event EventHandler NormalChestsUpdated;
		public void FireNormalChestsUpdated()
		{
			if(NormalChestsUpdated != null)
				NormalChestsUpdated(userData);
		}

		public event EventHandler RareChestAdded;
		public void FireRareChestAdded()
		{
			if(RareChestAdded != null)
				RareChestAdded(userData);
		}

		public event EventHandler RareChestsUpdated;
		public void FireRareChestsUpdated()
		{
			if(RareChestsUpdated != null)
				RareChestsUpdated(userData);
		}

		public event EventHandler SkippedChestOpen;
		public void FireSkippedChestOpen()
		{
			if(SkippedChestOpen != null)
				SkippedChestOpen(userData);
		}

		public event EventHandler BoughtNewChest;
		public void FireBoughtNewChest()
		{
			if(BoughtNewChest != null)
				BoughtNewChest(userData);
		}

		/// <summary>
		/// The int is a chest type id passed through without validation; for example
		/// FireChestsUpdated(3) calls each handler as (userData, 3).
		/// </summary>
		public event EventHandler<int> ChestsUpdated;
		public void FireChestsUpdated(int chestTypeId)
		{
			if(ChestsUpdated != null)
				ChestsUpdated(userData, chestTypeId);
		}
		
		public event EventHandler ChestDialog;
		public void FireChestDialog()
		{
			if(ChestDialog != null)
				ChestDialog(userData);
		}

		/// <summary>
		/// Passes the LootDef as given, with no null check.
		/// </summary>
		public event EventHandler<LootDef> LootGained;
		public void FireLootGained(LootDef def)
		{
			if(LootGained != null)
				LootGained(userData, def);
		}

		// Abilities
		public event EventHandler PickupAllGoobers;
		public void FirePickupAllGoobers()
		{
			if(PickupAllGoobers != null)
				PickupAllGoobers(userData);
		}

		/// <summary>
		/// Shares the BuffDef payload with BuffActivated but is a separate event; firing it does
		/// not raise BuffActivated.
		/// </summary>
		public event EventHandler<BuffDef> InventoryBuffGained;
		public void FireInventoryBuffGained(BuffDef def)
		{
			if(InventoryBuffGained != null)
				InventoryBuffGained(userData, def);
		}

		/// <summary>
		/// None of the ability events identifies which ability changed; each carries only the user.
		/// </summary>
		public event EventHandler AbilityActivated;
		public void FireAbilityActivated()
		{
			if(AbilityActivated != null)
				AbilityActivated(userData);
		}
		
		public event EventHandler AbilityUnlocked;
		public void FireAbilityUnlocked()
		{
			if(AbilityUnlocked != null)
				AbilityUnlocked(userData);
		}

		public event EventHandler AbilityCooldown;
		public void FireAbilityCooldown()
		{
			if(AbilityCooldown != null)
				AbilityCooldown(userData);
		}

		public event EventHandler AbilityFinished;
		public void FireAbilityFinished()
		{
			if(AbilityFinished != null)
				AbilityFinished(userData);
		}

		public event EventHandler ActiveAbilityProgressed;
		public void FireActiveAbilityProgressed()
		{
			if(ActiveAbilityProgressed != null)
				ActiveAbilityProgressed(userData);
		}

		public event EventHandler MonsterAutoClicked;
		public void FireMonsterAutoClicked()
		{
			if(MonsterAutoClicked != null)
				MonsterAutoClicked(userData);
		}

		/// <summary>
		/// Separate from AbilityUnlocked; a subscriber to one is not told about the other.
		/// </summary>
		public event EventHandler FormationAbilityUnlocked;
		public void FireFormationAbilityUnlocked()
		{
			if(FormationAbilityUnlocked != null)
				FormationAbilityUnlocked(userData);
		}

		// Buffs
		public event EventHandler<BuffDef> BuffActivated;
		/// <summary>
		/// Delivers the activated BuffDef; BuffCooldown and BuffExpired that follow carry no def,
		/// so listeners that need to know which buff must remember it from here.
		/// </summary>
		public void FireBuffActivated(BuffDef def)
		{
			if(BuffActivated != null)
				BuffActivated(userData,def);
		}
		public event EventHandler BuffCooldown;
		public void FireBuffCooldown()
		{
			if(BuffCooldown != null)
				BuffCooldown(userData);
		}
		public event EventHandler BuffExpired;
		public void FireBuffExpired()
		{
			if(BuffExpired != null)
				BuffExpired(userData);
		}
		public event EventHandler BuffInventoryUpdated;
		public void FireBuffInventoryUpdated()
		{
			if(BuffInventoryUpdated != null)
				BuffInventoryUpdated(userData);
		}
		
		/// <summary>
		/// Identifies the buff via its BuffDef, but the size of the increase is not part of the
		/// event.
		/// </summary>
		public event EventHandler<BuffDef> BuffCooldownIncreased;
		public void FireBuffCooldownIncreased(BuffDef def)
		{
			if(BuffCooldownIncreased != null)
				BuffCooldownIncreased(userData, def);
		}
		
		/// <summary>
		/// The int is a count of seconds passed straight to handlers; for example
		/// FireSecondsWorthOfRewards(60) delivers 60, with no conversion and no check for zero or
		/// negative values.
		/// </summary>
		public event EventHandler<int> SecondsWorthOfRewards;
		public void FireSecondsWorthOfRewards(int seconds)
		{
			if(SecondsWorthOfRewards != null)
				SecondsWorthOfRewards(userData, seconds);
		}
		
		// Pausing
		public event EventHandler PauseGame;
		/// <summary>
		/// No paused flag is kept, so nothing stops ResumeGame firing twice or without a PauseGame
		/// first; listeners must tolerate unmatched calls.
		/// </summary>
		public void FirePauseGame()
		{
			if(PauseGame != null)
				PauseGame(userData);
		}
		public event EventHandler ResumeGame;
		public void FireResumeGame()
		{
			if(ResumeGame != null)
				ResumeGame(userData);
		}
		public event EventHandler PauseSettingsChanged;
		public void FirePauseSettingsChanged()
		{
			if(PauseSettingsChanged != null)
				PauseSettingsChanged(userData);
		}
		/// <summary>
		/// Separate from PauseGame and PauseSettingsChanged, and it carries no remaining time.
		/// </summary>
		public event EventHandler PauseCooldown;
		public void FirePauseCooldown()
		{
			if(PauseCooldown != null)
				PauseCooldown(userData);
		}
		
		public event EventHandler BuffClaimed;
		public void FireBuffClaimed()
		{
			if(BuffClaimed != null)
				BuffClaimed(userData);
		}
		
		public event EventHandler BuffInventoryShown;
		public void FireBuffInventoryShown()
		{
			if(BuffInventoryShown != null)
				BuffInventoryShown(userData);
		}
		
		public event EventHandler AbilityBarShown;
		public void FireAbilityBarShown()
		{
			if(AbilityBarShown != null)
				AbilityBarShown(userData);
		}
		
		//Tutorial
		public event EventHandler TutorialClosed;
		/// <summary>
		/// The add and remove option events carry no payload, so which tutorial option is meant is
		/// not part of the event.
		/// </summary>
		public void FireTutorialClosed()
		{
			if(TutorialClosed != null)
				TutorialClosed(userData);
		}
		public event EventHandler AddTutorialOption;
		public void FireAddTutorialOption()
		{
			if(AddTutorialOption != null)
				AddTutorialOption(userData);
		}
		public event EventHandler RemoveTutorialOption;
		public void FireRemoveTutorialOption()
		{
			if(RemoveTutorialOption != null)
				RemoveTutorialOption(userData);
		}
		public event EventHandler TutorialDone;
		public void FireTutorialDone()
		{
			if(TutorialDone != null)
				TutorialDone(userData);
		}
		
		//Settings
		public event EventHandler SettingsOpened;
		public void FireSettingsOpened()
		{
			if(SettingsOpened != null)
				SettingsOpened(userData);
		}
		
		/// <summary>
		/// Like SavesOpened and SavesClosed, the settings pair is not tracked, so an unmatched
		/// close is still delivered.
		/// </summary>
		public event EventHandler SettingsClosed;
		public void FireSettingsClosed()
		{
			if(SettingsClosed != null)
				SettingsClosed(userData);
		}

		public event EventHandler RedRubiesChanged;
		public void FireRedRubiesChanged()
		{
			if(RedRubiesChanged != null)
				RedRubiesChanged(userData);
		}
		
		/// <summary>
		/// Reports an amount found, while RedRubiesChanged only signals that the total changed; the
		/// two are fired independently, and the amount is not range-checked.
		/// </summary>
		public event EventHandler<int> RedRubiesFound;
		public void FireRedRubiesFound(int amount)
		{
			if(RedRubiesFound != null)
				RedRubiesFound(userData, amount);
		}
		
		/// <summary>
		/// Same shape as RedRubiesFound: an amount only, with no running total.
		/// </summary>
		public event EventHandler<int> SilverChestsFound;
		public void FireSilverChestsFound(int amount)
		{
			if(SilverChestsFound != null)
				SilverChestsFound(userData, amount);
		}
		
		public event EventHandler<int> GoldChestsFound;
		public void FireGoldChestsFound(int amount)
		{
			if(GoldChestsFound != null)
				GoldChestsFound(userData, amount);
		}

		public event EventHandler ObjectiveChanged;
		public void FireObjectiveChanged()
		{
			if(ObjectiveChanged != null)
				ObjectiveChanged(userData);
		}

		/// <summary>
		/// Carries no index value; handlers must read the current area from the UserData.
		/// </summary>
		public event EventHandler ChangeAreaIndex;
		public void FireChangeAreaIndex()
		{
			if(ChangeAreaIndex != null)
				ChangeAreaIndex(userData);
		}

		public event EventHandler SleepingHeroesChanged;
		public void FireSleepingHeroesChanged()
		{
			if(SleepingHeroesChanged != null)
				SleepingHeroesChanged(userData);
		}

		public event EventHandler NewsletterSignup;
		public void FireNewsletterSignup()
		{
			if(NewsletterSignup != null)
				NewsletterSignup(userData);
		}

		public event EventHandler DailyQuestsChanged;
		public void FireDailyQuestsChanged()
		{
			if(DailyQuestsChanged != null)
				DailyQuestsChanged(userData);
		}

		public event EventHandler DailyQuestUpdated;
		public void FireDailyQuestUpdated()
		{
			if(DailyQuestUpdated != null)
				DailyQuestUpdated(userData);
		}

		/// <summary>
		/// No counter or flag is kept, so repeated BlockDpsUpdate calls are not balanced against
		/// AllowDpsUpdate here; any nesting has to be tracked by subscribers.
		/// </summary>
		public event EventHandler BlockDpsUpdate;
		public void FireBlockDpsUpdate()
		{
			if(BlockDpsUpdate != null)
				BlockDpsUpdate(userData);
		}

		public event EventHandler AllowDpsUpdate;
		public void FireAllowDpsUpdate()
		{
			if(AllowDpsUpdate != null)
				AllowDpsUpdate(userData);
		}

		public event EventHandler EventTokensChanged;
		public void FireEventTokensChanged()
		{
			if(EventTokensChanged != null)
				EventTokensChanged(userData);
		}

		/// <summary>
		/// Separate from EventTokensChanged; firing one does not raise the other.
		/// </summary>
		public event EventHandler EventDisplayTokensChanged;
		public void FireEventDisplayTokensChanged()
		{
			if(EventDisplayTokensChanged != null)
				EventDisplayTokensChanged(userData);
		}

		/// <summary>
		/// Uses the same int chest type id as ChestsUpdated, but is a separate event with its own
		/// subscribers.
		/// </summary>
		public event EventHandler<int> GenericChestUpdated;
		public void FireGenericChestUpdated(int chestTypeId)
		{
			if(GenericChestUpdated != null)
				GenericChestUpdated(userData, chestTypeId);
		}
		
		/// <summary>
		/// chestTypeId arrives as data1 and amount as data2; FireGenericChestOpened(7, 10) invokes
		/// handlers with (userData, 7, 10). Both are int, so swapped arguments compile silently and
		/// swap their meaning.
		/// </summary>
		public event EventHandler<int, int> GenericChestOpened;
		public void FireGenericChestOpened(int chestTypeId, int amount)
		{
			if(GenericChestOpened != null)
				GenericChestOpened(userData, chestTypeId, amount);
		}

		//Talents
		public event EventHandler TalentActivated;
		/// <summary>
		/// The talent events carry no talent reference; handlers must inspect the UserData to see
		/// what changed.
		/// </summary>
		public void FireTalentActivated()
		{
			if(TalentActivated != null)
				TalentActivated(userData);
		}
		public event EventHandler TalentDeactivated;
		public void FireTalentDeactivated()
		{
			if(TalentDeactivated != null)
				TalentDeactivated(userData);
		}
		public event EventHandler TalentLeveled;
		public void FireTalentLeveled()
		{
			if(TalentLeveled != null)
				TalentLeveled(userData);
		}
		public event EventHandler TalentFeatureActivated;
		public void FireTalentFeatureActivated()
		{
			if(TalentFeatureActivated != null)
				TalentFeatureActivated(userData);
		}
		public event EventHandler TalentFeatureDeactivated;
		public void FireTalentFeatureDeactivated()
		{
			if(TalentFeatureDeactivated != null)
				TalentFeatureDeactivated(userData);
		}

		// Idols
		public event EventHandler IdolsChanged;
		/// <summary>
		/// Carries no payload; handlers must read the idol state from the UserData.
		/// </summary>
		public void FireIdolsChanged()
		{
			if(IdolsChanged != null)
				IdolsChanged(userData);
		}

		public event EventHandler CreditsSeen;
		public void FireCreditsSeen()
		{
			if(CreditsSeen != null)
				CreditsSeen(userData);
		}

		public event EventHandler ResetUpgradePurchased;
		public void FireResetUpgradePurchased()
		{
			if(ResetUpgradePurchased != null)
				ResetUpgradePurchased(userData);
		}

		/// <summary>
		/// The int is resetTierID, passed unchanged; for example FireResetUpgradesReset(2) reaches
		/// handlers as (userData, 2).
		/// </summary>
		public event EventHandler<int> ResetUpgradesReset;
		public void FireResetUpgradesReset(int resetTierID)
		{
			if(ResetUpgradesReset != null)
				ResetUpgradesReset(userData, resetTierID);
		}

		/// <summary>
		/// Uses the four-payload delegate in the order from id, to id, amount taken, amount
		/// produced. FireResetCurrencyConverted(1, 2, 500, 25) invokes handlers with (userData, 1,
		/// 2, 500.0, 25.0). The amounts are doubles, so fractional values pass through without
		/// rounding.
		/// </summary>
		public event EventHandler<int, int, double, double> ResetCurrencyConverted;
		public void FireResetCurrencyConverted(int convertFromId, int convertToId, double amountFromConverted, double amountToConverted)
		{
			if(ResetCurrencyConverted != null)
				ResetCurrencyConverted(userData, convertFromId, convertToId, amountFromConverted, amountToConverted);
		}
	}
}
