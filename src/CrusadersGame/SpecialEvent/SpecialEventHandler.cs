/*
 * Builds the client's model of one timed special event from a server details dictionary, then runs
 * that event while it is live. The constructor calls ReadFrom, which turns relative end times into
 * absolute ones, looks up id lists as definitions in CrusadersGameDataSet and parses effect
 * strings for each hero. InitActive must then be given a controller: for an active event it adds
 * the top-bar notification and applies either a buff or per-hero effects, and it records which one
 * so ResetActiveEvent can undo the same one. A timer and Update watch the end times, stop the
 * event and close the shop once they pass. CheckAndGetSpawnedTokenCount awards tokens through
 * SpecialEventTokenInfo on a randomized schedule.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Utilities;
using CrusadersGame.GameUtils;
using UnityGameEngine.Dialogs;
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.Defs;
using CrusadersGame.User;
using CrusadersGame.Effects;
using System.Linq;
using CrusadersGame.Dialogs.CampaignMap;

namespace CrusadersGame.SpecialEvent
{
	public class SpecialEventHandler : IEffectSource, ICrusadersObject
	{
		/// <summary>
		/// BuffID stays null when "buff_id" is absent, and InitActive then applies per-hero effects
		/// instead of a buff.
		/// </summary>
		public class PromoBuffInfo
		{
			public int? BuffID;
			public string Title;
			public string Desc;

			public PromoBuffInfo(Dictionary<string, object> data)
			{
				if (data.ContainsKey("buff_id"))
				{
					BuffID = SafeRead.Int(data, "buff_id");
				}
				Title = SafeRead.GetString(data, "promo_buff_title");
				Desc = SafeRead.GetString(data, "promo_buff_desc");
			}
		}

		#region Data
		/// <summary>
		/// The nested "details" dictionary is kept after ReadFrom because AllowPremiumChestPurchase
		/// and PremiumChestTypeID read it each time they are accessed.
		/// </summary>
		protected Dictionary<string, object> eventDetails;
		public int EventID = -1;
		public string Name = string.Empty;
		private string analyticsName = string.Empty;
		public string Description = string.Empty;
		public long EndsAt;
		public long PurchasesEndAt;
		public int PremiumChestTokenCost;
		public bool IsMiniEvent;
		public int TotalDuration = 1;
		public string ShopDesc = string.Empty;
		/// <summary>
		/// Holds the last TimeLeft seen, so CheckStopEvent acts only when that value changes.
		/// </summary>
		protected long lastTimeLeft;
		/// <summary>
		/// At -1, Update skips the purchase-end check; ReadFrom replaces it with the current
		/// PurchaseTimeLeft.
		/// </summary>
		protected long lastPurchasesTimeLeft = -1;
		public int NotificationBackground;
		public int TitleGraphicID;
		public int TabGlowGraphicID;
		public string NotificationType = "event";
		public string FreeplayCostDescription = string.Empty;
		public List<UpgradeDef> FormationAbilities = new List<UpgradeDef>();
		public List<LootDef> Equipment = new List<LootDef>();
		public List<UpgradeDef> Specializations = new List<UpgradeDef>();
		public List<UpgradeDef> Upgrades = new List<UpgradeDef>();
		public List<AchievementDef> Achievements = new List<AchievementDef>();
		public List<AdventureDef> Objectives = new List<AdventureDef>();
		public List<HeroDef> Heroes = new List<HeroDef>();
		public List<AchievementDef> HeroAchievements = new List<AchievementDef>();
		public List<ChestTypeDef> Chests = new List<ChestTypeDef>();

		public List<int> TabGraphics = new List<int>();
		public CampaignDef Campaign;
		public PromoBuffInfo BuffInfo; // To show the title of the buff
		public List<int> CompletedAdventureIDs = new List<int>(); // To Account for multiple adventures being active at the same time
		private int promoHeader = -1;
		private int numTiers = 1;
		private string promoChestDesc;
		private int garnishBoxBG = -1;
		private List<int> garnishIcons = new List<int>();  // Graphics to show to sell player on an offer
		/// <summary>
		/// Maps a hero id, parsed from the string key, to effect strings for
		/// EffectDef.GetEffectDefFromString; it stays null when the event defines no such effects.
		/// </summary>
		private Dictionary<int, List<string>> effectsByCrusader;
		private CrusadersGame.GameScreen.CrusadersGameController controller;
		public int EventInstance;
		public bool Active;
		public SimpleTimer updateTimer = new SimpleTimer();
		/// <summary>
		/// Holds the effects applied by ActivateEventEffectsInternal so that DeactivateEventEffects
		/// can unapply them.
		/// </summary>
		private List<Effect> eventEffects = new List<Effect>();
		public SpecialEventTokenInfo EventToken;
		public double ResetCurrencyAmount; // Keep track of amount of resource initially given to user before event 

		public CrusadersGame.GameScreen.ActiveCampaignData activeCampaign;
		#endregion Data
		#region Public Logic
		/// <summary>
		/// ReadFrom runs before the timer starts, so CheckStopEvent first sees a real EndsAt. The
		/// handler subscription keeps the notification count in step with the token DisplayCount.
		/// </summary>
		public SpecialEventHandler(CrusadersGame.GameScreen.ActiveCampaignData activeCampaign, Dictionary<string, object> details, uint readTime)
		{
			this.activeCampaign = activeCampaign;
			ReadFrom(details, readTime);
			updateTimer.Start(.1f, CheckStopEvent, true);
			UserData.Instance.EventDispatcher.EventDisplayTokensChanged += EventTokensChanged;
		}
		#region Properties
		public string AnalyticsName
		{
			get
			{
				// Uses Name when no "analytics_name" was supplied.
				return analyticsName == string.Empty ? Name : analyticsName;
			}
		}

		public bool AllowPremiumChestPurchase
		{
			get
			{
				return SafeRead.Bool(eventDetails, "allow_premium_chest_purchase");
			}
		}

		public int PremiumChestTypeID
		{
			get
			{
				// Returns -1 when the details do not name a premium chest type.
				return eventDetails.ContainsKey("premium_chest_type_id")
					? SafeRead.Int(eventDetails, "premium_chest_type_id")
					: -1;
			}
		}

		public int PromoHeader
		{
			get
			{
				return promoHeader;
			}
		}

		public int NumTiers
		{
			get
			{
				return numTiers;
			}
		}

		public string PromoChestDesc
		{
			get { return promoChestDesc; }
		}

		public int GarnishBoxBG
		{
			get
			{
				return garnishBoxBG;
			}
		}

		public List<int> GarnishIcons
		{
			get
			{
				return garnishIcons;
			}
		}

		public Dictionary<int, List<string>> EffectsByCrusader
		{
			get { return effectsByCrusader; }
		}

		public CrusadersGameController GameController
		{
			get
			{
				return controller;
			}
		}

		public long TimeLeft
		{
			get
			{
				// Goes negative once the event has ended; CheckStopEvent stops the event at zero
				// or below.
				return EndsAt - Utils.NowTime();
			}
		}

		public long PurchaseTimeLeft
		{
			get
			{
				return PurchasesEndAt - Utils.NowTime();
			}
		}
		#endregion Properties

		/// <summary>
		/// Reads the top-level fields, then the nested "details" dictionary. Only Heroes is cleared
		/// before it is filled; the other definition lists are appended to.
		/// </summary>
		public void ReadFrom(Dictionary<string, object> details, uint readTime)
		{
			eventDetails = SafeRead.DictStrObj(details, "details");
			TotalDuration = SafeRead.Int(details, "total_duration");
			Dictionary<string, object> userEventData = SafeRead.DictStrObj(details, "user_data");
			EventID = SafeRead.Int(details, "event_id");
			Name = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(details, "name"));
			if (details.ContainsKey("analytics_name"))
			{
				analyticsName = SafeRead.GetString(details, "analytics_name");
			}
			Description = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(details, "description"));
			EventInstance = SafeRead.Int(details, "event_instance");
			Active = SafeRead.Int(details, "active") == 1;

			// readTime is when the server data was received. Subtracting the elapsed time means
			// EndsAt works out to readTime plus ends_in. Example: readTime 1000, now 1003, ends_in
			// 600 gives endsIn 597 and EndsAt 1600.
			long nowTime = Utils.NowTime();
			long timeSinceRead = nowTime - readTime;
			long endsIn = SafeRead.Long(details, "ends_in") - timeSinceRead;
			EndsAt = nowTime + endsIn;
			long endPurchasesIn = SafeRead.Long(details, "end_purchases_in") - timeSinceRead;
			PurchasesEndAt = nowTime + endPurchasesIn;
			// Arms the purchase-end check in Update; if purchases already ended at read time, the
			// value is negative and the check never runs.
			lastPurchasesTimeLeft = PurchaseTimeLeft;

			if (details.ContainsKey("completed_adventure_ids"))
			{
				CompletedAdventureIDs = SafeRead.ListInt(details, "completed_adventure_ids", null, true);
			}

			// Event token init
			if (details.ContainsKey("reset_currency"))
			{
				ResetCurrencyAmount = SafeRead.Double(details, "reset_currency");
			}
			// EventToken must be created here, before SetupForActiveEvent, which only sets the
			// token timer when a token exists. The user's count defaults to 0.
			if (eventDetails.ContainsKey("event_token"))
			{
				EventToken = new SpecialEventTokenInfo(this, SafeRead.DictStrObj(eventDetails, "event_token"));
				EventToken.UserCount = userEventData.ContainsKey("event_tokens") ? SafeRead.Int(userEventData, "event_tokens") : 0;
			}

			if (eventDetails.ContainsKey("premium_chest_token_cost"))
			{
				PremiumChestTokenCost = SafeRead.Int(eventDetails, "premium_chest_token_cost");
			}

			IsMiniEvent = eventDetails.ContainsKey("is_mini_event") ? SafeRead.Bool(eventDetails, "is_mini_event") : false;

			ShopDesc = eventDetails.ContainsKey("shop_desc")
				? SafeRead.GetString(eventDetails, "shop_desc")
				: string.Empty;

			// Depends on Active and EventToken, which are both set above.
			if (Active)
			{
				SetupForActiveEvent(userEventData, timeSinceRead);
			}

			// Read unconditionally; a value of 0 suppresses the top-bar notification in InitActive
			// and LoadNotification.
			NotificationBackground = SafeRead.Int(eventDetails, "notification_background");
			NotificationType = SafeRead.GetString(eventDetails, "notification_type");
			if (eventDetails.ContainsKey("freeplay_cost_desc"))
			{
				FreeplayCostDescription = SafeRead.GetString(eventDetails, "freeplay_cost_desc");
			}
			if (eventDetails.ContainsKey("chest_ids"))
			{
				List<int> chestIDs = SafeRead.ListInt(eventDetails, "chest_ids", null, true);
				foreach (int id in chestIDs)
				{
					Chests.Add(CrusadersGameDataSet.Instance.GetChestTypeDefByID(id));
				}
			}

			Heroes.Clear();
			if (eventDetails.ContainsKey("hero_ids"))
			{
				List<int> heroIDs = SafeRead.ListInt(eventDetails, "hero_ids", null, true);
				foreach (int id in heroIDs)
				{
					Heroes.Add(CrusadersGameDataSet.Instance.GetHeroDefByID(id));
				}
			}

			if (eventDetails.ContainsKey("hero_achievement_ids"))
			{
				List<int> achIDs = SafeRead.ListInt(eventDetails, "hero_achievement_ids", null, true);
				foreach (int id in achIDs)
				{
					HeroAchievements.Add(CrusadersGameDataSet.Instance.GetAchievementDefByID(id));
				}
			}

			if (eventDetails.ContainsKey("achievement_ids"))
			{
				List<int> achIDs = SafeRead.ListInt(eventDetails, "achievement_ids", null, true);
				foreach (int id in achIDs)
				{
					Achievements.Add(CrusadersGameDataSet.Instance.GetAchievementDefByID(id));
				}
			}

			// objectives
			if (eventDetails.ContainsKey("adventure_ids"))
			{
				List<int> adventureIDs = SafeRead.ListInt(eventDetails, "adventure_ids", null, true);
				foreach (int id in adventureIDs)
				{
					AdventureDef advdef = CrusadersGameDataSet.Instance.GetAdventureDefByID(id);
					// Unknown adventure ids are skipped; the other lookups add whatever the data
					// set returns.
					if (advdef != null)
					{
						Objectives.Add(advdef);
					}
				}
			}

			// preview data
			if (eventDetails.ContainsKey("equipment_to_display"))
			{
				List<int> lootIDs = SafeRead.ListInt(eventDetails, "equipment_to_display", null, true);
				foreach (int id in lootIDs)
				{
					Equipment.Add(CrusadersGameDataSet.Instance.GetLootDefByID(id));
				}
			}

			if (eventDetails.ContainsKey("specializations_to_display"))
			{
				List<int> upgdefIDs = SafeRead.ListInt(eventDetails, "specializations_to_display", null, true);
				foreach (int id in upgdefIDs)
				{
					Specializations.Add(CrusadersGameDataSet.Instance.GetUpgradeDefByID(id));
				}
			}

			if (eventDetails.ContainsKey("upgrades_to_display"))
			{
				List<Dictionary<string, object>> upgDefList = SafeRead.ListDictStrObj(eventDetails, "upgrades_to_display");
				foreach (Dictionary<string, object> upgdef in upgDefList)
				{
					// These preview upgrades are new UpgradeDef objects with only name,
					// description and graphic filled in, not lookups by id.
					UpgradeDef upg = new UpgradeDef();
					if (upgdef.ContainsKey("name"))
					{
						upg.Name = SafeRead.GetString(upgdef, "name");
					}
					if (upgdef.ContainsKey("description"))
					{
						upg.Description = SafeRead.GetString(upgdef, "description");
					}
					if (upgdef.ContainsKey("graphic_id"))
					{
						upg.Graphic = SafeRead.Int(upgdef, "graphic_id");
					}
					Upgrades.Add(upg);
				}
			}

			if (eventDetails.ContainsKey("formation_upgrade_ids"))
			{
				List<int> upgdefIDs = SafeRead.ListInt(eventDetails, "formation_upgrade_ids", null, true);
				foreach (int id in upgdefIDs)
				{
					FormationAbilities.Add(CrusadersGameDataSet.Instance.GetUpgradeDefByID(id));
				}
			}

			if (eventDetails.ContainsKey("tab_graphics"))
			{
				TabGraphics = SafeRead.ListInt(eventDetails, "tab_graphics", null, true);
			}

			if (eventDetails.ContainsKey("tab_glow_graphic"))
			{
				TabGlowGraphicID = SafeRead.Int(eventDetails, "tab_glow_graphic");
			}


			// campaign
			int campaignID = -1;
			if (eventDetails.ContainsKey("campaign_id"))
			{
				campaignID = SafeRead.Int(eventDetails, "campaign_id");
				Campaign = CrusadersGameDataSet.Instance.GetCampaignDefByID(campaignID);

				// Setting Adventures are seperate
				var advDefs = CrusadersGameDataSet.Instance.AdventureDefines;
				// Every AdventureDef of the event's campaign is appended to Objectives, in
				// addition to any from "adventure_ids".
				for (int i = 0; i < advDefs.Count; ++i)
				{
					if (advDefs[i].CampaignID == campaignID)
					{
						Objectives.Add(advDefs[i]);
					}
				}
				numTiers = 1;
			}

			if (eventDetails.ContainsKey("title_graphic"))
			{
				TitleGraphicID = SafeRead.Int(eventDetails, "title_graphic");
			}

			// BuffInfo needs both title and description; the buff id itself is optional.
			if (eventDetails.ContainsKey("promo_buff_title") && eventDetails.ContainsKey("promo_buff_desc"))
			{
				BuffInfo = new PromoBuffInfo(eventDetails);
			}

			if (eventDetails.ContainsKey("promo_header"))
			{
				promoHeader = SafeRead.Int(eventDetails, "promo_header");
			}

			if (eventDetails.ContainsKey("promo_chest_desc"))
			{
				promoChestDesc = SafeRead.GetString(eventDetails, "promo_chest_desc");
			}

			if (eventDetails.ContainsKey("garnish_graphics"))
			{
				garnishIcons = SafeRead.ListInt(eventDetails, "garnish_graphics", null, true);
			}

			if (eventDetails.ContainsKey("garnish_bg"))
			{
				garnishBoxBG = SafeRead.Int(eventDetails, "garnish_bg");
			}

			if (eventDetails.ContainsKey("effects_by_crusader"))
			{
				this.effectsByCrusader = new Dictionary<int, List<string>>();
				Dictionary<string, object> configDict = SafeRead.DictStrObj(eventDetails, "effects_by_crusader");
				foreach (string s in configDict.Keys)
				{
					// int.Parse throws on a non-numeric key. Keys that parse to the same id, such
					// as "1" and "01", make Add throw.
					int id = int.Parse(s);
					List<string> list = SafeRead.ListString(configDict, s, null, true);
					effectsByCrusader.Add(id, list);
				}
			}
		}

		public int GetFirstUncompletedTier()
		{
			return 1;
		}

		/// <summary>
		/// A negative offset lengthens the first wait by the time spent since the read. Example: a
		/// rolled interval of 300 and timeSinceRead 5 give a token due 305 after now.
		/// </summary>
		private void SetupForActiveEvent(Dictionary<string, object> userEventData, long timeSinceRead)
		{
			if (EventToken != null)
			{
				SetTokenTimer(-timeSinceRead);
			}
		}

		/// <summary>
		/// The controller must be stored first, because LoadNotification and the effect methods use
		/// it. Effects are applied only when effectsByCrusader exists; a buff id in BuffInfo picks
		/// the buff instead of hero effects.
		/// </summary>
		public void InitActive(CrusadersGameController controller)
		{
			this.controller = controller;
			if (Active)
			{
				if (NotificationBackground != 0)
				{
					LoadNotification();
				}

				if (effectsByCrusader != null)
				{
					if (BuffInfo == null || BuffInfo.BuffID == null)
					{
						hasNonBuffEffects = true;
						ActivateEventEffectsWithoutBuff();
					}
					else
					{
						hasBuff = true;
						ActivateBuff();
					}
				}
			}
		}
		private bool hasNonBuffEffects;
		private bool hasBuff;

		/// <summary>
		/// Removes the notification and undoes only what InitActive applied, according to the two
		/// flags; the flags are not cleared.
		/// </summary>
		public void ResetActiveEvent()
		{
			if (notification != null)
			{
				TopNotificationStackDisplay display = this.controller.GameScreen.UIController.TopBar.NotificationDisplay;
				display.RemoveNotification(notification);
			}
			if (hasNonBuffEffects)
			{
				DeactivateEventEffects(this.controller);
			}
			if (hasBuff)
			{
				DeactivateBuff();
			}
		}

		public void StopActiveEvent()
		{
			ResetActiveEvent();
			Active = false; // Probably not necessary; Should be set by banner sync
            
			// After the timer of 5, each open campaign map is hidden and the first one is reopened
			// with the same objective handler, callback and closability. Any location adventure
			// dialogs are then hidden.
			SimpleTimer delay = new SimpleTimer(5, () =>
			{
				// Reset Campaign Map
				List<CampaignMapDialog> maps = DialogManager.Instance.ActiveDialogs.OfType<CampaignMapDialog>().ToList();
				maps.ForEach((CampaignMapDialog map) => { map.Hide(false); });
				if (maps.Any())
				{
					GameDialogs.Instance.ShowCampaignMapDialog(controller, maps[0].ObjectiveHandler, maps[0].CallbackFunction, maps[0].AllowClose);
					List<LocationAdventuresDialog> dialogs = DialogManager.Instance.ActiveDialogs.OfType<LocationAdventuresDialog>().ToList();
					dialogs.ForEach((LocationAdventuresDialog dialog) => { dialog.Hide(false); });
				}
			});


		}

		private void LoadNotification()
		{
			// Returns without doing anything until InitActive has supplied a controller.
			if (controller != null && NotificationBackground != 0)
			{
				var display = this.controller.GameScreen.UIController.TopBar.NotificationDisplay;
				// Any NotificationType other than "event" is shown as a countdown.
				StackDisplayNotificationDef.StackDisplayNotificationType notType =
					NotificationType == "event"
						? StackDisplayNotificationDef.StackDisplayNotificationType.Event
						: StackDisplayNotificationDef.StackDisplayNotificationType.Countdown;
				StackDisplayNotificationDef def = new StackDisplayNotificationDef(notType, NotificationBackground, -1, string.Empty);

				// Grab graphic id from buff def
				if (notType == StackDisplayNotificationDef.StackDisplayNotificationType.Countdown)
				{
					def.Description = Name;
					if (BuffInfo != null && BuffInfo.BuffID != null)
					{
						BuffDef buffDef = CrusadersGameDataSet.Instance.GetBuffDefByID((int)BuffInfo.BuffID);
						def.IconGraphicID = buffDef.Graphic;
					}
				}
				if (notType == StackDisplayNotificationDef.StackDisplayNotificationType.Event && this.EventToken != null)
				{
					def.IconGraphicID = this.EventToken.MiniGraphicID;
				}

				// The notification object is reused, so reloading does not create a second
				// instance.
				if (notification == null)
				{
					notification = new TopNotification<SpecialEventHandler>();
				}

				notification.Init(def, this);
				notification.OnClick = EventNotificationClicked;
				display.AddNotification(notification);
				if (EventToken != null)
				{
					// Shows the token count as DisplayCount, which leaves out buffered tokens.
					notification.NotificationDef.Count = EventToken.DisplayCount;
				}

			}
		}

		private void EventNotificationClicked(TopNotification<SpecialEventHandler> obj)
		{
			// Mini events open the promo dialog; full events open the special event dialog.
			if (IsMiniEvent)
			{
				GameDialogs.Instance.ShowPromoDialog(controller, this);
			}
			else
			{
				GameDialogs.Instance.ShowSpecialEventDialog(this);
			}
		}

		public void SetTokenTimer(long timeOffset = 0)
		{
			if (EventToken == null)
			{
				return;
			}
			// The interval is WinEvery shifted by a random amount around minus half of WinRange
			// (integer division). Example: WinEvery 300, WinRange 60, random 0.25 gives 300 + 15 -
			// 30 = 285.
			long time = EventToken.WinEvery + (int)(Utils.RandomDouble() * EventToken.WinRange) - (EventToken.WinRange / 2);
			// Subtracting timeOffset stops the schedule from drifting: a token claimed 10 late
			// makes the next wait 10 shorter.
			long offset = time - timeOffset;
			Debug.Log("Next token win: " + time + "s, offset " + timeOffset + "s, for final time: " + offset + "s Time " + Utils.NowTime());
			tokenTimer = Utils.NowTime() + offset;
		}

		public void Update(float timeElapsed)
		{
			CheckStopEvent();

			// Runs while the stored value is non-negative. After purchases end it goes negative,
			// so the shop is closed about once.
			if (lastPurchasesTimeLeft >= 0)
			{
				lastPurchasesTimeLeft = PurchaseTimeLeft;
				if (PurchaseTimeLeft <= 0)
				{
					// Dialogs are found by their full type name. If the open-chest dialog is also
					// showing, VisitShopClicked is called on it after a timer of 1, once the shop
					// has been hidden.
					ShopDialog shopDialog = (ShopDialog)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.ShopDialog");
					if (shopDialog != null)
					{
						shopDialog.Hide(true);
						OpenChestDialog openChestDialog = (OpenChestDialog)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.OpenChestDialog");
						if (openChestDialog != null)
						{
							SimpleTimer delayRefresh = new SimpleTimer(1, () =>
							{
								openChestDialog.VisitShopClicked();
							});
						}
					}
				}
			}
		}

		private void CheckStopEvent()
		{
			// Temporary while not using push notifications for events and other such timed things

			if (TimeLeft != lastTimeLeft)
			{
				lastTimeLeft = TimeLeft;
				// Active is cleared before the stop call, so later ticks cannot stop the event
				// again.
				if (TimeLeft <= 0 && Active)
				{
					Active = false;
					StopActiveEvent();
				}
			}
		}

		/// <summary>
		/// Saves only the event identity and the token count; all other state is rebuilt from
		/// server details.
		/// </summary>
		public Dictionary<string, object> GetSaveData()
		{
			Dictionary<string, object> dict = new Dictionary<string, object>();

			dict["event_id"] = EventID;
			dict["event_instance"] = EventInstance;
			if (EventToken != null)
			{
				dict["event_tokens"] = EventToken.UserCount;
			}

			return dict;
		}
		#endregion
		#region Local
		private void ActivateBuff()
		{
			// BuffInfo.BuffID must be non-null, because the cast throws otherwise. The remaining
			// time is TimeLeft truncated to int.
			BuffDef buffdef = CrusadersGameDataSet.Instance.GetBuffDefByID((int)BuffInfo.BuffID);
			this.activeCampaign.UserData.BuffHandler.ActivateNonInventoryBuff(controller, buffdef, TotalDuration, (int)TimeLeft, false);
		}

		private void DeactivateBuff()
		{
			// Expires the same buff id that ActivateBuff used.
			this.activeCampaign.UserData.BuffHandler.ExpireBuff((int)BuffInfo.BuffID);
		}

		public void ActivateEventEffectsWithoutBuff()
		{
			// Uses the controller stored by InitActive; ActivateEventEffects takes the caller's
			// controller instead.
			ActivateEventEffectsInternal(controller);
		}

		public void ActivateEventEffects(CrusadersGameController controller)
		{
			ActivateEventEffectsInternal(controller);
		}

		private void ActivateEventEffectsInternal(CrusadersGameController controller)
		{
			if (effectsByCrusader != null)
			{
				// Creates one Effect per effect string for each event hero. Ids in
				// effectsByCrusader that are not in Heroes are ignored.
				foreach (HeroDef heroDef in Heroes)
				{
					if (effectsByCrusader.ContainsKey(heroDef.ID))
					{
						foreach (string ss in effectsByCrusader[heroDef.ID])
						{
							Hero hero = controller.ActiveCampaignData.HeroHandler.GetHeroByID(heroDef.ID);
							Effect e = new Effect(controller, this, EffectDef.GetEffectDefFromString(ss), hero);
							e.Owner = hero;
							e.CheckRequirementsAndApply();
							eventEffects.Add(e);
						}
					}
				}
				// Fires even when no effect was created, as long as effectsByCrusader exists.
				controller.ActiveCampaignData.EventDispatcher.FireEventEffectsAdded(this);
			}
		}

		public void DeactivateEventEffects(CrusadersGameController controller)
		{
			foreach (Effect e in eventEffects)
			{
				e.UnApply();
			}
			// Clearing the list means a second call unapplies nothing, though it still fires the
			// removal event.
			eventEffects.Clear();
			controller.ActiveCampaignData.EventDispatcher.FireEventEffectsRemoved(this);
		}

		public int CalculateSecondsWorthOfTokens(UserData userData, int seconds)
		{
			if (EventToken == null)
			{
				return 0;
			}
			// Integer division drops the remainder: 1000 seconds with WinEvery 300 gives 3. A
			// WinEvery of 0 throws. The tokens are buffered, so DisplayCount does not change until
			// they are unbuffered.
			int n = seconds / EventToken.WinEvery;
			EventToken.AddBufferedTokens(n);
			userData.EventDispatcher.FireEventTokensChanged();
			return n;
		}

		#endregion
		#region Token
		/// <summary>
		/// Absolute time at which the next token becomes due.
		/// </summary>
		protected long tokenTimer;

		// Returns 0 if no tokens or 1 if a token is created/won
		public int CheckAndGetSpawnedTokenCount(CrusadersGameController controller)
		{
			if (!Active)
			{
				return 0;
			}
			if (EventToken == null)
			{
				return 0;
			}
			int n = 0;
			long now = Utils.NowTime();
			// When due, the token is rescheduled by how late it is. During an adventure whose id
			// is not 1, the token is buffered and counted in the return value. Otherwise it goes
			// straight to UserCount and 0 is returned.
			if (now >= tokenTimer)
			{
				long timeOffset = now - tokenTimer;
				SetTokenTimer(timeOffset);
				if (controller.ActiveCampaignData.AdventureDef != null && controller.ActiveCampaignData.AdventureDef.ID != 1)
				{
					EventToken.AddBufferedTokens(1);
					n = 1;
				}
				else
				{
					EventToken.UserCount++;
				}
				UserData.Instance.EventDispatcher.FireEventTokensChanged();
			}
			return n;
		}

		protected void EventTokensChanged(UserData e)
		{
			// Handles the display-token event subscribed in the constructor.
			if (EventToken != null && notification != null)
			{
				notification.NotificationDef.Count = EventToken.DisplayCount;
			}
		}
		#endregion

		/// <summary>
		/// Null until LoadNotification runs; ResetActiveEvent and EventTokensChanged check for
		/// that.
		/// </summary>
		private TopNotification<SpecialEventHandler> notification;
	}
}
