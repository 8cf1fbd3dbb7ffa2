/*
 * Builds and drives one seat's hero card in the bottom bar: portrait, level progress bar, level-up
 * button, upgrade button, equipment strip, familiar slot and glow effects. Init binds a hero, or
 * null for an empty seat, then goes through UpdateHero, which refreshes the portrait, level text,
 * formation tint and upgrade progress and ends in Layout. Campaign events for gold, level amount,
 * purchases and seat changes feed SetButtonStatesAndLevelUpText and LevelHeroToUpgradePressed.
 * Those two share levelUpAmount, maxLevelUpAllowed, forceMaxLevel and buyUpgradeAutomatically,
 * which decide how many levels one click buys. Many state changes sit between
 * IncrementUnbakeableComponents and DecrementUnbakeableComponents calls, which must stay paired.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.User;
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.HeroDialog;
using CrusadersGame.GameScreen.Familiars;
using System.Linq;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	/// <summary>
	/// The order of the addChild calls in the constructor sets draw order: background at the bottom
	/// and the swap icon on top. The glow effects and the portrait double are re-inserted at
	/// computed indices later.
	/// </summary>
	public class HeroBox : UnityGameEngine.Display.Drawable
	{
		protected MagnificationBanner magBanner = new MagnificationBanner();
		protected HeroBoxUpgradeButton upgradeButton = new HeroBoxUpgradeButton();
		protected HeroEquipmentCompactDisplay equipmentDisplay = new HeroEquipmentCompactDisplay();
		protected UnityGameEngine.Display.Drawable equipmentDisplayShadow = new UnityGameEngine.Display.Drawable();
		protected HeroBoxEffects boxEffects;
		protected SwapHeroIcon swapIcon = new SwapHeroIcon();
		protected HeroDialogSwapSeatPanel swapPanel = new HeroDialogSwapSeatPanel();
		protected ColoredGameToolTip toolTip = new ColoredGameToolTip();
		protected UnityGameEngine.Display.Drawable background = new UnityGameEngine.Display.Drawable();

		protected UnityGameEngine.Display.Drawable progressBarMouseArea = new UnityGameEngine.Display.Drawable();
		protected ProgressBar progressBar = new ProgressBar("BottomBar_HeroContainerBottom", "QuestBar_QuestProgressBar");
		protected HeroBoxLevelUpButton levelUpButtonDisplay = new HeroBoxLevelUpButton();


		public System.Action<Hero> OnBeginDragHero;
		protected ToolTipData toolTipData;

		/// <summary>
		/// These starting values are replaced by the constructor and then by every full Layout
		/// pass, which scales them from BaseWidth and the 160 base height.
		/// </summary>
		protected int portraitWidth = 41;
		protected int portraitHeight = 34;

		protected UnityGameEngine.Display.UniformScaledGraphic heroPortrait = new UnityGameEngine.Display.UniformScaledGraphic();
		protected UnityGameEngine.Display.UniformScaledGraphic heroPortraitDouble = new UnityGameEngine.Display.UniformScaledGraphic();

		protected Hero hero;

		/// <summary>
		/// Static, so all hero boxes share one pool of overlay drawables. The overlays list holds
		/// only the ones this box has taken from it.
		/// </summary>
		private static UnityGameEngine.Utilities.ObjectPool<UnityGameEngine.Display.Drawable> overlayPool = new UnityGameEngine.Utilities.ObjectPool<UnityGameEngine.Display.Drawable>();
		protected List<UnityGameEngine.Display.Drawable> overlays = new List<Drawable>();
		/// <summary>
		/// Levels requested per click. It is 0 when the hero has no further upgrades while in
		/// level-to-upgrade mode, and otherwise the value from the bottom bar or the distance to
		/// the next upgrade.
		/// </summary>
		protected int levelUpAmount = 1;
		/// <summary>
		/// Together with lastHero, this lets UpdateHero fire the level-up glow only when the same
		/// hero object's level changed, not when the box is rebound.
		/// </summary>
		protected int lastHeroLevel;
		protected Hero lastHero;
		FamiliarSlot familiarSlot;
		protected UnityEngine.Rect levelUpButtonRect;
		/// <summary>
		/// Levels the button will actually buy now: either the affordable count from
		/// GetMaxAmountOfLevels or, when forceMaxLevel is set, levelUpAmount itself.
		/// </summary>
		protected int maxLevelUpAllowed;
		private int tooltipFixedWidth = 250;		//tell tooltip.build to do it differently
		protected CrusadersGameController controller;
		private SimpleTimer portraitEnterTimer = new SimpleTimer();
		protected PortraitHandler portraitHandler;
		/// <summary>
		/// Cached when the tooltip is shown so the upgrade notification can appear at the same x.
		/// </summary>
		private int tooltipXPos;
		private bool portraitMouseOverShowing;
		/// <summary>
		/// Never reset, so AttachChangeListener subscribes at most once for the whole life of the
		/// box. listenersAdded, by contrast, is toggled by AddListeners and RemoveListeners.
		/// </summary>
		private bool eventsAdded;
		private bool listenersAdded;
		/// <summary>
		/// nextUpgrade and lastLevel let UpdateLevelProgress skip work when neither the next
		/// upgrade nor the level has changed.
		/// </summary>
		protected UpgradeDef nextUpgrade;
		private int lastLevel;
		bool tooltipEnabled = true;
		/// <summary>
		/// Mirror whether this box has raised each tutorial flag, so AddFlag and RemoveFlag reach
		/// TutorialEvents once per change.
		/// </summary>
		private bool setUpgradeAvailableFlag;
		private bool setSpecAvailableFlag;
		/// <summary>
		/// Reference size for Layout, which scales everything by height / BaseHeight. A height of
		/// 122 gives scale 0.5, so the portrait becomes 84 wide (169 × 0.5 truncated) and 80 high.
		/// </summary>
		public static int BaseHeight = 244;
		public static int BaseWidth = 169;
		protected int layoutWidth;
		protected int layoutHeight;
		private float dragStartX;
		private float dragStartY;

		protected bool buyUpgradeAutomatically;
		/// <summary>
		/// Start at -1 so the first Layout call can never match and always takes the full path.
		/// </summary>
		private int lastWidth = -1;
		private int lastHeight = -1;
		protected bool forceMaxLevel;
		/// <summary>
		/// -1 is a sentinel: SetButtonStatesAndLevelUpText(-1) reuses the last known gold amount
		/// instead.
		/// </summary>
		private double lastGold = -1;

		public HeroBox(CrusadersGameController controller)
		{
			AddUIBakeHandler(false);
			this.controller = controller;
			boxEffects = new HeroBoxEffects(controller);

			addChild(background);
			addChild(levelUpButtonDisplay);

			addChild(heroPortrait);
			addChild(equipmentDisplayShadow);
			addChild(equipmentDisplay);

			addChild(progressBar);
			addChild(progressBarMouseArea);
			addChild(upgradeButton);
			addChild(boxEffects);
			addChild(magBanner);

			addChild(swapIcon);

			// Disabling mouse input on the bar lets presses reach progressBarMouseArea, which sits
			// above it and opens the upgrade tooltip.
			progressBar.AdjustFillDimensions(3, 1, 0, -3);
			progressBar.MouseEnabled = false;
			progressBar.MouseChildren = false;

			background.LoadFromGraphicName("BottomBar_HeroContainerTop");
			background.NineRect = Drawable.DefaultNineRect;

			heroPortrait.Contents.OnGraphicLoaded += PortraitLoaded;

			//do not dynamically load. Portrait scaling sucks loads of memory
			portraitWidth = 170;
			// Fixed at 170 × 160 until the first full Layout pass rescales it.
			portraitHeight = 160;

			SetupTooltip();

			// Rebuilds the level-up button text with the last gold through the -1 sentinel when
			// the number-format option changes.
			UserOptions.OnForceScientificChanged += delegate (bool b)
			{
				SetButtonStatesAndLevelUpText(lastGold);
			};

			magBanner.OnClick = HeroPortraitClicked;
			levelUpButtonDisplay.OnClick = LevelUp;
			heroPortrait.Events.MouseDown += HeroPortraitMouseDown;
			heroPortrait.Events.MouseClick += HeroPortraitClicked;
			heroPortrait.Events.MouseEnter += HeroPortraitEnter;
			heroPortrait.Events.MouseExit += HeroPortraitExit;
			// Clicks on the background frame also open the hero info dialog, like clicks on the
			// portrait and the banner.
			background.Events.MouseClick += HeroPortraitClicked;

			upgradeButton.OnClick = OnUpgradeButtonClicked;
			upgradeButton.SetUpgradeButton(UpgradeDef.UpgradeType.None);

			boxEffects.SetupArrows();

			// PortraitHandler is handed this box's overlay positioning and graphic setter, so it
			// positions overlays and sets portraits through the same methods the box uses.
			portraitHandler = new PortraitHandler(heroPortrait, this, PositionOverlay, SetHeroGraphic);

			progressBar.OnAnimationChanged += ProgressBarAnimatedChanged;

			// The slot is registered with the shared familiar display as well as added as a child,
			// so familiars can be dropped onto this seat.
			familiarSlot = new FamiliarSlot(controller.GameScreen.UIController.FamiliarDisplay);
			controller.GameScreen.UIController.FamiliarDisplay.AddSlot(familiarSlot);
			addChild(familiarSlot);

			// Faint additive copy of the portrait. It is only added to the display tree while the
			// hero holds a slot (see AddHeroPortraitDouble).
			heroPortraitDouble.Additive = true;
			heroPortraitDouble.Alpha = 0.1f;
			heroPortraitDouble.MouseEnabled = false;
		}

		public DrawableButton UpgradeButton
		{
			get
			{
				return upgradeButton.Button;
			}
		}

		public DrawableButton LevelUpButton
		{
			get
			{
				return levelUpButtonDisplay.Button;
			}
		}

		public UnityGameEngine.Display.UniformScaledGraphic HeroPortrait
		{
			get
			{
				return heroPortrait;
			}
		}

		public Hero Hero
		{
			get
			{
				return hero;
			}
		}

		public int LevelUpAmount
		{
			get
			{
				return levelUpAmount;
			}
		}

		public int MaxLevelUpAllowed
		{
			get { return maxLevelUpAllowed; }
		}

		protected virtual string heroLvlFont
		{
			get
			{
				return "Tiamat12";
			}
		}

		private void PortraitLoaded(Drawable obj)
		{
			IncrementUnbakeableComponents();
			DecrementUnbakeableComponents();
		}

		/// <summary>
		/// Each true from the bar must be matched by a false, or the unbakeable count stays raised.
		/// </summary>
		private void ProgressBarAnimatedChanged(bool animating)
		{
			if (animating)
			{
				IncrementUnbakeableComponents();
			}
			else
			{
				DecrementUnbakeableComponents();
			}
		}

		private void SetHeroGraphic(Hero hero, GraphicDef overrideGraphic)
		{
			// An override graphic wins over the hero definition's default portrait.
			if (overrideGraphic != null)
			{
				heroPortrait.SetGraphicByID(overrideGraphic.ID);
			}
			else
			{
				heroPortrait.SetGraphicByID(hero.Def.PortraitGraphic);
			}
		}

		/// <summary>
		/// Pressing the progress bar area or the upgrade button background shows the upgrade
		/// tooltip until the mouse is released.
		/// </summary>
		private void SetupTooltip()
		{
			toolTipData = new ToolTipData(controller);

			progressBarMouseArea.Events.MouseDown += delegate (UnityGameEngine.Display.Drawable d)
			{
				ShowUpgradeTooltipAndListenForUp();
			};

			upgradeButton.Button.background.Events.MouseDown += delegate (UnityGameEngine.Display.Drawable d)
			{
				ShowUpgradeTooltipAndListenForUp();
			};
		}

		private void ShowUpgradeTooltipAndListenForUp()
		{
			ShowUpgradeTooltip();
			// The release handler unsubscribes itself, so each press hides the tooltip on exactly
			// one release.
			UnityGameEngine.Core.MouseUpdater.Instance.MouseUp += HideToolTipAndStopListeneing;
		}

		private void HideToolTipAndStopListeneing(Vector2 e)
		{
			HideUpgradeTooltip();
			UnityGameEngine.Core.MouseUpdater.Instance.MouseUp -= HideToolTipAndStopListeneing;
		}

		protected void ShowUpgradeTooltip()
		{
			// tooltipEnabled is false when the hero has no further upgrades, so nothing is shown.
			if (!tooltipEnabled)
			{
				return;
			}
			toolTip.Init(toolTipData);
			toolTip.SetGarnishes(true, true);
			toolTip.SetArrow(true, "ToolTip_AboveArrow");

			toolTip.SetBackground("BGThin");
			tooltipXPos = GetTooltipXPos();
			toolTip.Show(controller.GameScreen.TooltipLayer, tooltipXPos, progressBarMouseArea.ScreenY, ColoredGameToolTip.Position.Above);
			// Any later mouse press also hides the tooltip; HideUpgradeTooltip removes this
			// handler again.
			UnityGameEngine.Core.MouseUpdater.Instance.MouseDown += TooltipMouseDown;
		}

		protected virtual int GetTooltipXPos()
		{
			// Default anchor is the horizontal centre of the progress bar area. Subclasses may
			// override it.
			return (int)(progressBarMouseArea.ScreenX + progressBarMouseArea.Width / 2);
		}

		private void TooltipMouseDown(Vector2 e)
		{
			HideUpgradeTooltip();
		}

		protected void HideUpgradeTooltip()
		{
			UnityGameEngine.Core.MouseUpdater.Instance.MouseDown -= TooltipMouseDown;
			toolTip.Hide();
		}

		private void HeroPortraitClicked(Drawable e)
		{
			// Opens the hero info dialog centred on this box.
			GameDialogs.Instance.ShowHeroInfoPanelDialog(hero, controller, ScreenX + Width / 2, ScreenY + Height / 2);
		}

		private void HeroPortraitEnter(Drawable e)
		{
			if (portraitEnterTimer.Active)
			{
				portraitEnterTimer.Stop();
			}
			// The summary pop-up waits 0.3 seconds; each new enter restarts the delay, so quick
			// passes over the portrait show nothing.
			portraitEnterTimer.Start(0.3f, ShowPortraitMouseOver);
		}

		private void HeroPortraitExit(Drawable e)
		{
			if (portraitEnterTimer.Active)
			{
				portraitEnterTimer.Stop();
			}
			HidePortraitMouseOver();
		}

		/// <summary>
		/// Highlights formation slots holding this hero and hides the UI of every other slot. If
		/// the option hides formation circles, matching slots show their UI for the duration of the
		/// hover.
		/// </summary>
		private void ShowPortraitMouseOver()
		{
			// The flag keeps show and hide paired, so the pop-up and slot states change once per
			// hover.
			if (portraitMouseOverShowing)
			{
				return;
			}
			controller.GameScreen.UIController.ShowHeroSummaryPopUp(hero);
			foreach (FormationSlot slot in controller.Formation.Slots)
			{
				if (slot.HasHero && slot.HeroDef.ID == hero.Def.ID)
				{
					slot.MouseEnter();
					if (UserOptions.HideFormationCircles)
					{
						slot.ShowUI(true);
					}
				}
				else
				{
					slot.HideUI(true);
				}
			}
			portraitMouseOverShowing = true;
		}

		/// <summary>
		/// Reverses ShowPortraitMouseOver: matching slots get MouseExit and, under the hide-circles
		/// option, lose their UI again. Without that option, every other slot's UI is restored.
		/// </summary>
		private void HidePortraitMouseOver()
		{
			if (!portraitMouseOverShowing)
			{
				return;
			}
			controller.GameScreen.UIController.HideHeroSummaryPopUp();
			foreach (FormationSlot slot in controller.Formation.Slots)
			{
				if (slot.HasHero && slot.HeroDef.ID == hero.Def.ID)
				{
					slot.MouseExit();
					if (UserOptions.HideFormationCircles)
					{
						slot.HideUI(true);
					}
				}
				else if (!UserOptions.HideFormationCircles)
				{
					slot.ShowUI(true);
				}
			}
			portraitMouseOverShowing = false;
		}

		/// <summary>
		/// Subscribes to the given campaign's dispatcher, so later calls with a different campaign
		/// add nothing while eventsAdded stays true.
		/// </summary>
		public void AttachChangeListener(ActiveCampaignData acd)
		{
			if (!eventsAdded)
			{
				acd.EventDispatcher.HeroChanged += HeroChangedEvent;
				acd.EventDispatcher.GoldChanged += GoldChangedEvent;
				acd.EventDispatcher.UpgradeUnlocked += UpgradeUnlocked;

				acd.EventDispatcher.HeroLevelAmount += HeroLevelAmountEvent;
				acd.EventDispatcher.MaxHeroLevelChanged += MaxHeroLevelChanged;

				acd.EventDispatcher.LevelToNextUpgradePressed += LevelHeroToUpgradePressed;
				acd.EventDispatcher.UpgradePurchased += UpgradePurchased;
				acd.EventDispatcher.SeatChanged += SeatChanged;
				eventsAdded = true;
			}
		}

		public void AddListeners()
		{
			// The flag makes repeated calls harmless and keeps each handler subscribed once
			// between AddListeners and RemoveListeners.
			if (!listenersAdded)
			{
				listenersAdded = true;
				controller.ActiveCampaignData.EventDispatcher.UpgradePurchased += UpgradePurchased;
				controller.ActiveCampaignData.EventDispatcher.UpgradeUnlocked += UpgradeUnlockedGlow;

				controller.ActiveCampaignData.EventDispatcher.LootEquipped += OnLootEquipped;
				controller.ActiveCampaignData.EventDispatcher.ShinyLootDisenchanted += OnLootEquipped;
			}
		}

		public void RemoveListeners()
		{
			if (listenersAdded)
			{
				listenersAdded = false;
				controller.ActiveCampaignData.EventDispatcher.UpgradePurchased -= UpgradePurchased;
				controller.ActiveCampaignData.EventDispatcher.UpgradeUnlocked -= UpgradeUnlockedGlow;

				controller.ActiveCampaignData.EventDispatcher.LootEquipped -= OnLootEquipped;
				controller.ActiveCampaignData.EventDispatcher.ShinyLootDisenchanted -= OnLootEquipped;
			}
		}

		/// <summary>
		/// Fires for any unlocked upgrade; the handler does not check the hero.
		/// </summary>
		private void UpgradeUnlockedGlow(ActiveCampaignData acd, UpgradeDef data)
		{
			boxEffects.UpgradeGlow(0, 1);
		}

		/// <summary>
		/// Order matters: listeners and hero come first, UpdateHero then sets the portrait, text
		/// and progress, and the level amount is resolved last because it reads the current
		/// upgrades.
		/// </summary>
		public virtual void Init(CrusadersGameController controller, Hero hero, double gold)
		{
			this.controller = controller;
			AddListeners();
			this.hero = hero;
			IncrementUnbakeableComponents();

			portraitHandler.Init(this.hero);

			progressBar.Init(
				0.2f // this gives the bar a slower ease out from full animation
				, 0.6f // percent of time articulating arrow goes up.
				, .5f); // percent of time arrow goes above, at top.

			levelUpButtonDisplay.Init(controller.ActiveCampaignData, hero);

			UpdateHero(hero, gold);

			levelUpAmount = controller.GameScreen.UIController.BottomBar.LevelUpAmount;
			// LEVEL_TO_UPGRADE turns the amount into the distance to the hero's next upgrade
			// instead of a fixed count.
			if (levelUpAmount == BottomBar.LEVEL_TO_UPGRADE)
			{
				LevelHeroToUpgradePressed(controller.ActiveCampaignData, true);
			}
			else
			{
				SetButtonStatesAndLevelUpText(gold);
			}

			equipmentDisplay.Init(controller, hero);
			swapIcon.Init(controller, hero, this);
			// Recorded after UpdateHero, so binding a hero does not trigger the level-up glow;
			// only later level changes of the same hero do.
			if (hero != null)
			{
				lastHeroLevel = hero.Level;
			}

			lastHero = hero;
			if (hero != null)
			{
				// The familiar slot belongs to the hero's seat. Clicking a familiar placed there
				// runs FamiliarClick.
				familiarSlot.SetAssignment(FamiliarDef.AssignmentType.Seat, hero.Def.SeatID, () => { FamiliarClick(); });
				familiarSlot.Dropable = true;
			}

			DecrementUnbakeableComponents();
		}

		private void RemoveHeroEvents()
		{
			if (hero != null)
			{
				hero.OnAddEffectOverlay -= new Hero.OverlayGraphicEvent(AddOverlay);
				hero.OnRemoveEffectOverlay -= new Hero.OverlayGraphicEvent(RemoveOverlay);
			}
		}

		private UnityGameEngine.Display.Drawable AddOverlay(Hero.OverlayGraphic overlay)
		{
			// Only overlays flagged for the portrait are shown here; any other overlay returns
			// null and takes nothing from the pool.
			if ((overlay.ShowFlags & Hero.OverlayShowFlags.Portrait) > 0)
			{
				Drawable overlayClip = overlayPool.GetNextObject();
				overlayClip.SetGraphicDef(overlay.Def);
				PositionOverlay(overlayClip);
				overlayClip.MouseEnabled = false;
				overlayClip.MouseChildren = false;

				addChild(overlayClip);
				overlays.Add(overlayClip);

				return overlayClip;
			}

			return null;
		}

		private Drawable RemoveOverlay(Hero.OverlayGraphic overlay)
		{
			// Matches on graphic definition and removes only the first match. It returns at once
			// after changing the list.
			foreach (Drawable overlayClip in overlays)
			{
				if (overlayClip.Graphic == overlay.Def)
				{
					RemoveOverlay(overlayClip);
					overlays.Remove(overlayClip);
					return overlayClip;
				}
			}
			return null;
		}

		private void RemoveOverlay(Drawable overlayClip)
		{
			// The drawable is detached and its sprite cleared before it goes back to the shared
			// pool, so the next box that takes it starts blank.
			overlayClip.RemoveFromParent();
			overlayClip.ClearSprite();
			overlayPool.ReturnObject(overlayClip);
		}

		/// <summary>
		/// Hero may be null for an empty seat. Only loot for this box's hero rebuilds the equipment display.
		/// </summary>
		public virtual void OnLootEquipped(ActiveCampaignData e, LootDef data)
		{
			if (hero != null && data.HeroID == hero.Def.ID)
			{
				equipmentDisplay.Init(controller, hero);
			}
		}

		public virtual void UpdateHero(Hero hero, double gold)
		{
			// A null hero still gets its portrait handler reset and a layout pass. Text, tint and
			// progress are only touched for a real hero.
			IncrementUnbakeableComponents();
			heroPortrait.SetSize(portraitWidth, portraitHeight);
			portraitHandler.Init(hero);
			portraitHandler.SetHeroGraphic();

			if (hero != null)
			{
				SetButtonStatesAndLevelUpText(gold);

				// Level 0 shows the unlocked label. Otherwise "$(amount)" in the level text is
				// replaced, so level 25 puts "25" in its place.
				if (hero.Level == 0)
				{
					progressBar.OverrideText(CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_unlocked"), heroLvlFont);
				}
				else
				{
					string lvlText = CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_level");

					lvlText = lvlText.Replace("$(amount)", hero.Level + "");
					progressBar.OverrideText(lvlText, heroLvlFont);
				}

				// All highlight state is cleared first and reapplied only for a SlotID other than
				// -1, so a hero leaving the formation loses the green tint, portrait double and
				// outline.
				UnTintOutline();
				RemoveHeroPortraitDouble();
				boxEffects.RemoveHighlightOutline();
				if (hero.SlotID != -1)
				{
					TintOutline();
					AddHeroPortraitDouble();
					boxEffects.AddHighlightOutline();
				}

				// A different level on a different hero object (the box was rebound) gives no
				// glow, and lastHeroLevel is then left unchanged.
				if (lastHeroLevel != hero.Level)
				{
					if (lastHero == hero)
					{
						//make sure we are actually updating the hero, because the hero box objects are used for empty seats as well.
						lastHeroLevel = hero.Level;
						lastHero = hero;
						boxEffects.LevelUpGlow();
					}
				}

				// Forced so the bar and button are rebuilt even if the next upgrade and level look
				// unchanged.
				UpdateLevelProgress(true);
			}

			// Reuses the stored size. If it has not changed, Layout takes its short path.
			Layout(layoutWidth, layoutHeight);
			DecrementUnbakeableComponents();
		}

		protected void ShowUnlockedUpgradeNotification()
		{
			//replicate notifiacation
			ShowUpgradeTooltip();
			// The tooltip is shown only so its background size can be measured for the
			// notification, then hidden again. On console the notification is skipped but the show
			// and hide still happen.
			Vector2 size = new Vector2(toolTip.BackgroundWidth, toolTip.BackgroundHeight);
			Vector2 pos = new Vector2(tooltipXPos, progressBarMouseArea.ScreenY);
			if (!GameSettings.IsConsole)
			{
				controller.GameScreen.UIController.ShowUpgradeNotification(nextUpgrade, tooltipFixedWidth, size, pos);
			}
			HideUpgradeTooltip();
		}

		private void UpdateLevelProgress(bool force = false)
		{
			// With no upgrades left, the bar is drawn full, the button disabled and the tooltip
			// turned off.
			List<UpgradeDef> upgrades = hero.GetNextUpgrades();
			tooltipEnabled = upgrades.Count != 0;
			if (upgrades.Count == 0)
			{
				upgradeButton.SetUpgradeButton(UpgradeDef.UpgradeType.None);
				DisableUpgradeButton();
				progressBar.UpdateBar(1, false);

				return;
			}

			// Skips rebuilding when the next upgrade and level are both unchanged, unless forced.
			if (upgrades[0] == nextUpgrade && lastLevel == hero.Level && !force)
			{
				return;
			}
			nextUpgrade = upgrades[0];
			lastLevel = hero.Level;

			Pair<int, int> levelProgress = hero.GetProgressToNextUpgrade();
			// Progress is current over needed levels: 3 of 10 gives 0.3 and keeps the button
			// disabled; 10 of 10 gives 1 and enables purchase.
			float levelPercent = (float)levelProgress.First / levelProgress.Second;
			progressBar.UpdateBar(levelPercent, true);
			UpgradeDef.UpgradeType upgradeType = nextUpgrade.Type;

			if (upgrades.Count > 1) 
			{ // if we're showing more than one, we're showing a spec tier upgrade
				upgradeType = UpgradeDef.UpgradeType.Specialization;
			}

			if (levelPercent < 1)
			{
				DisableUpgradeButton();
			}
			else
			{
				ShowUnlockPurchaseButton(upgradeType);
			}
			upgradeButton.SetUpgradeButton(upgradeType);

			// The tooltip content is rebuilt from the same upgrade list, using current gold and
			// the fixed width.
			toolTipData.BuildFrom(upgrades, controller.ActiveCampaignData.Gold, hero, tooltipFixedWidth);
		}

		private void OnUpgradeButtonClicked()
		{
			// Re-checks the upgrade list at click time. If it is empty or the first upgrade still
			// needs more levels, the click only refreshes the button state.
			List<UpgradeDef> upgrades = hero.GetNextUpgrades();
			if (upgrades.Count == 0 || upgrades[0].RequiredLevel > hero.Level)
			{
				IncrementUnbakeableComponents();
				DisableUpgradeButton();
				UpdateLevelProgress();
				DecrementUnbakeableComponents();
				return;
			}

			IncrementUnbakeableComponents();
			// Applies upgrades at the first upgrade's required level through
			// AddUpgradesInLevelRange with a count of 1. The notification below only appears if
			// that call reports success.
			bool upgradeApplied = hero.AddUpgradesInLevelRange(upgrades[0].RequiredLevel, 1);
			DisableUpgradeButton();
			UpdateLevelProgress(true);
			if (upgradeApplied)
			{
				//replicate notifiacation
				ShowUpgradeTooltip();
				Vector2 size = new Vector2(toolTip.BackgroundWidth, toolTip.BackgroundHeight);
				Vector2 pos = new Vector2(tooltipXPos, progressBarMouseArea.ScreenY);
				if (!GameSettings.IsConsole)
				{
					controller.GameScreen.UIController.ShowUpgradeNotification(upgrades[0], tooltipFixedWidth, size, pos);
				}
			}

			DecrementUnbakeableComponents();
		}

		private void DisableUpgradeButton()
		{
			// Clears both tutorial flags and the glow, so a disabled button never leaves a
			// tutorial prompt or highlight behind.
			RemoveFlag("non_spec_upgrade_available", ref setUpgradeAvailableFlag);
			RemoveFlag("spec_available", ref setSpecAvailableFlag);
			upgradeButton.Enabled = false;
			boxEffects.RemoveUpgradeGlow();
		}

		/// <summary>
		/// The ref flag lets only the first add after a clear reach TutorialEvents, and RemoveFlag
		/// works the same way for removals.
		/// </summary>
		private void AddFlag(string flag, ref bool haveWeSet)
		{
			if (!haveWeSet)
			{
				controller.TutorialEvents.AddTutorialFlag(flag);
				haveWeSet = true;
			}
		}

		private void RemoveFlag(string flag, ref bool haveWeSet)
		{
			if (haveWeSet)
			{
				controller.TutorialEvents.RemoveTutorialFlag(flag);
				haveWeSet = false;
			}
		}

		private void ShowUnlockPurchaseButton(UpgradeDef.UpgradeType type)
		{
			// The spec and non-spec flags are kept exclusive: raising one clears the other.
			if (type == UpgradeDef.UpgradeType.Specialization)
			{
				RemoveFlag("non_spec_upgrade_available", ref setUpgradeAvailableFlag);
				AddFlag("spec_available", ref setSpecAvailableFlag); 
			}
			else
			{
				AddFlag("non_spec_upgrade_available", ref setUpgradeAvailableFlag);
				RemoveFlag("spec_available", ref setSpecAvailableFlag);
			}
			upgradeButton.Enabled = true;
			boxEffects.AddUpgradeGlow();
			// Move glow underneath button
			addChildAt(boxEffects, getChildIndex(magBanner) - 1);
			boxEffects.UpgradeGlow(0, 1);
		}

		/// <summary>
		/// When the size equals the last one, only the portrait geometry and child button layouts
		/// are reapplied, with -1 for the sizes. Any other size goes through the full scaled layout
		/// below.
		/// </summary>
		public virtual void Layout(int width, int height)
		{
			layoutWidth = width;
			layoutHeight = height;

			int portraitBorderTop = 8;
			int portraitBorderSide = 8;

			if (width == lastWidth && height == lastHeight) {
				heroPortrait.X = portraitBorderSide / 2; //position it inside the border.
				heroPortrait.Y = portraitBorderTop / 2;
				heroPortrait.SetSize(portraitWidth - portraitBorderSide, portraitHeight - portraitBorderTop, 1, false);

				levelUpButtonDisplay.Layout(maxLevelUpAllowed, -1, -1, -1);
				upgradeButton.Layout(-1, -1);
				equipmentDisplay.Layout(heroPortrait.MaxWidth - 8);
				return;
			}
			lastWidth = width;
			lastHeight = height;
			// At height 244 the scale is 1: portrait 169 × 160, progress bar 28 high, buttons 50
			// high, level-up column 130 wide and upgrade button 39 wide.
			float scale = height / (float)BaseHeight;
			portraitHeight = (int)(160f * scale);
			portraitWidth = (int)(BaseWidth * scale);
			int progressBarHeight = (int)(28f * scale);

			int buttonHeight = (int)(50f * scale);
			int bannerColumn2x = (int)(130f / BaseWidth * portraitWidth);

			int buttonWidth = portraitWidth - bannerColumn2x;

			background.Width = portraitWidth;
			background.Height = portraitHeight - 1;

			progressBarMouseArea.X = 0;
			// Rows stack downward: the progress area starts where the background ends, and the
			// level-up row starts below that (159 + 28 = 187 at scale 1).
			progressBarMouseArea.Y = background.Y + background.Height;

			// A white box at alpha 0 gives the invisible area a size to catch the tooltip presses.
			progressBarMouseArea.GetSprite().SetAsBox(portraitWidth, progressBarHeight, Color.white, Color.white);
			progressBarMouseArea.Alpha = 0;
			progressBarMouseArea.X = 0;

			progressBar.Y = background.Y + background.Height;
			progressBar.Layout(portraitWidth, progressBarHeight);

			heroPortrait.X = portraitBorderSide / 2; //position it inside the border.
			heroPortrait.Y = portraitBorderTop / 2;
			heroPortrait.SetSize(portraitWidth - portraitBorderSide, portraitHeight - portraitBorderTop, 1, false);

			heroPortraitDouble.X = heroPortrait.X;
			heroPortraitDouble.Y = heroPortrait.Y;
			heroPortraitDouble.SetSize(portraitWidth - portraitBorderSide, portraitHeight - portraitBorderTop, 1, false);


			boxEffects.Layout(portraitWidth, portraitHeight, portraitBorderSide, portraitBorderTop);
			boxEffects.X = heroPortrait.X;
			boxEffects.Y = heroPortrait.Y;

			// Placed from the width argument, while the other parts use the scaled portraitWidth.
			magBanner.X = width - magBanner.Width - 6;
			magBanner.Y = -3;	//shift up so we can overlap the bottom of the progress bar without going all the way to the edge

			swapIcon.Layout(scale);
			swapIcon.X = 3;
			swapIcon.Y = 3;

			levelUpButtonDisplay.Layout(maxLevelUpAllowed, bannerColumn2x, buttonHeight, scale);
			levelUpButtonDisplay.X = 0;
			levelUpButtonDisplay.Y = progressBarMouseArea.Y + progressBarMouseArea.Height;

			upgradeButton.Layout(buttonWidth, buttonHeight);
			upgradeButton.X = levelUpButtonDisplay.X + bannerColumn2x;
			upgradeButton.Y = levelUpButtonDisplay.Y;

			familiarSlot.X = levelUpButtonDisplay.X;
			// The familiar slot sits 50 units above the level-up row, a fixed offset that does not
			// scale.
			familiarSlot.Y = levelUpButtonDisplay.Y - 50;

			equipmentDisplay.Layout(heroPortrait.MaxWidth - 8);
			equipmentDisplay.X = heroPortrait.X + 4;
			// The equipment strip sits 36 scaled units above the portrait bottom. Its shadow below
			// fills from there to the portrait's bottom edge, fading from 0.7 alpha black to
			// transparent.
			equipmentDisplay.Y = heroPortrait.Y + portraitHeight - (int)(36f * scale);

			equipmentDisplayShadow.GetSprite().SetAsBox(heroPortrait.MaxWidth, (int)(heroPortrait.MaxHeight + heroPortrait.Y - equipmentDisplay.Y),
				new Color(0f, 0f, 0f, 0.7f), new Color(0, 0, 0, 0));
			equipmentDisplayShadow.X = heroPortrait.X;
			equipmentDisplayShadow.Y = equipmentDisplay.Y;

			portraitHandler.Layout();
		}


		protected void PositionOverlay(Drawable overlayClip)
		{
			// Centres overlays on the portrait. PortraitHandler uses the same callback.
			overlayClip.X = heroPortrait.X + (heroPortrait.MaxWidth * 0.5f);
			overlayClip.Y = heroPortrait.Y + (heroPortrait.MaxHeight * 0.5f);
		}

		public virtual void Update(float timeElapsed)
		{
			progressBar.Update(timeElapsed);
		}

		public void Hide()
		{
			// Only unbinds the portrait and blocks familiar drops; event subscriptions stay in
			// place.
			portraitHandler.ClearHero();
			familiarSlot.Dropable = false;
		}

		protected void SetButtonStatesAndLevelUpText(double gold)
		{
			if (hero == null)
			{
				// Hero is null -- we are displaying a locked hero box.
				// Pass this function.
				return;
			}

			// -1 means "use the last gold", as the option handler in the constructor does.
			if (gold == -1)
			{
				gold = lastGold;
			}
			lastGold = gold;

			// In forced mode the button offers exactly levelUpAmount, whatever gold allows.
			if (forceMaxLevel)
			{
				maxLevelUpAllowed = levelUpAmount;
			}
			else
			{
				maxLevelUpAllowed = HeroBoxLevelUpButton.GetMaxAmountOfLevels(levelUpAmount, gold, hero.FutureLevelCost);
			}
			// Before the first Layout call layoutHeight is 0, so the scale passed is 0.
			float scale = layoutHeight / (float)BaseHeight;
			levelUpButtonDisplay.SetlevelUpButtonText(maxLevelUpAllowed, gold, scale, maxLevelUpAllowed);

			// A locked-in level-0 hero that can buy at most one level keeps the unlocked label
			// rather than the level text.
			if (maxLevelUpAllowed <= 1 && hero.Level == 0)
			{
				progressBar.OverrideText(CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_unlocked"), heroLvlFont);
			}
		}

		public void FamiliarClick()
		{
			// Logically, level up and specialization go hand-in-hand. If we have the specialization popup for this Hero open, the 
			// primary intent is to work on the Hero's specialization. Don't level.
			UnityGameEngine.Dialogs.DialogManager dm = UnityGameEngine.Dialogs.DialogManager.Instance;
			List<UnityGameEngine.Dialogs.Dialog> specDialogs = dm.GetAllActiveDialogs("CrusadersGame.Dialogs.Specialization.SpecializationDialog");

			// Does nothing while the level-up button is disabled.
			if (!LevelUpButton.Enabled)
			{
				return;
			}

			Pair<int, int> levelProgress = hero.GetProgressToNextUpgrade();
			// One level short of the next upgrade, with the box attached to a parent, the upgrade
			// notification is shown before levelling.
			if (levelProgress.First == levelProgress.Second - 1 && parent != null)
			{
				ShowUnlockedUpgradeNotification();
			}

			for (int i = 0; i < specDialogs.Count; ++i)
			{
				CrusadersGame.Dialogs.Specialization.SpecializationDialog dialog = (CrusadersGame.Dialogs.Specialization.SpecializationDialog)specDialogs[i];

				if (dialog.HeroDef == Hero.Def)
				{
					// If Spec Dialog is open for this hero, don't level.
					return;
				}
			}

			List<UpgradeDef> upgrades = hero.GetNextUpgrades();
			// When the next upgrade's required level is already below the hero's level, the click
			// buys the upgrade instead of levelling. At an equal level it levels up instead.
			if (upgrades.Count > 0 && upgrades[0].RequiredLevel < hero.Level)
			{
				OnUpgradeButtonClicked();
				return;
			}
			else
			{
				bool shouldPulseArrows = true;
				hero.BulkLevelUp(maxLevelUpAllowed, true, shouldPulseArrows);
			}

			// In level-to-upgrade mode the target is recomputed for the new next upgrade after
			// levelling.
			if (buyUpgradeAutomatically)
			{
				LevelHeroToUpgradePressed(controller.ActiveCampaignData, true);
			}
		}

		public void LevelUp()
		{
			// In level-to-upgrade mode a hero already past level 0 shows the upgrade notification
			// before levelling, and BulkLevelUp gets the same flag.
			if (buyUpgradeAutomatically && hero.Level != 0)
			{
				ShowUnlockedUpgradeNotification();
			}
			hero.BulkLevelUp(maxLevelUpAllowed, true, buyUpgradeAutomatically);

			if (buyUpgradeAutomatically)
			{
				LevelHeroToUpgradePressed(controller.ActiveCampaignData, true);
			}
		}

		private void AddHeroPortraitDouble()
		{
			// The double copies the portrait's current graphic and is inserted directly above it,
			// so it is drawn on top of the portrait.
			heroPortraitDouble.SetGraphicByID(heroPortrait.Contents.Graphic.ID);
			addChildAt(heroPortraitDouble, getChildIndex(heroPortrait) + 1);
		}

		private void RemoveHeroPortraitDouble()
		{
			removeChild(heroPortraitDouble);
		}

		public void TintOutline()
		{
			background.Tint = Color.green;
		}

		public void UnTintOutline()
		{
			background.Tint = Color.white;
		}

		private void HeroPortraitMouseDown(Drawable obj)
		{
			// Only benched heroes that are past level 0 can be dragged out.
			if (!hero.Benched)
			{
				return;
			}

			if (hero.Level == 0)
			{
				return;
			}

			BeginDragHeroDeltaCheck();
		}

		private void BeginDragHeroDeltaCheck()
		{
			dragStartX = UnityGameEngine.Core.MouseUpdater.MousePos.x;
			dragStartY = UnityGameEngine.Core.MouseUpdater.MousePos.y;

			UnityGameEngine.Core.MouseUpdater.Instance.MouseMove += CheckDragThreshold;
			UnityGameEngine.Core.MouseUpdater.Instance.MouseUp += StopDragThreshold;
		}

		private void StopDragThreshold(Vector2 e)
		{
			UnityGameEngine.Core.MouseUpdater.Instance.MouseMove -= CheckDragThreshold;
			UnityGameEngine.Core.MouseUpdater.Instance.MouseUp -= StopDragThreshold;
		}

		private void CheckDragThreshold(Vector2 e)
		{
			// The drag starts once y falls more than 25 below its value at press: from 300, moving
			// to 274 (26) starts it, while 275 does not. Both handlers are removed so it fires
			// once per press.
			if ((dragStartY - e.y) > 25)
			{
				UnityGameEngine.Core.MouseUpdater.Instance.MouseMove -= CheckDragThreshold;
				UnityGameEngine.Core.MouseUpdater.Instance.MouseUp -= StopDragThreshold;

				if (OnBeginDragHero != null)
				{
					OnBeginDragHero(hero);
				}
			}
		}

		private void UpgradePurchased(ActiveCampaignData e, UpgradeDef data)
		{
			// Ignores purchases for other heroes and for empty seats.
			if (hero == null || data.HeroID != hero.Def.ID)
			{
				return;
			}

			UpdateHero(hero, e.Gold);
			IncrementUnbakeableComponents();
			if (controller.GameScreen.UIController.BottomBar.LevelUpAmount == BottomBar.LEVEL_TO_UPGRADE)
			{
				LevelHeroToUpgradePressed(e, true);
			}
			else
			{
				SetButtonStatesAndLevelUpText(e.Gold);
			}
			DecrementUnbakeableComponents();
		}

		protected void LevelHeroToUpgradePressed(ActiveCampaignData e, bool buyUpgrade)
		{
			List<UpgradeDef> upgrades = null;
			if (hero != null)
			{
				upgrades = hero.GetNextUpgrades();
			}
			if (upgrades == null || upgrades.Count == 0)
			{
				IncrementUnbakeableComponents();
				forceMaxLevel = false;
				levelUpAmount = 0;
				maxLevelUpAllowed = 0;
				SetButtonStatesAndLevelUpText(e.Gold);
				DecrementUnbakeableComponents();
				return;
			}

			IncrementUnbakeableComponents();
			buyUpgradeAutomatically = buyUpgrade;
			// Level 0 always targets one level. Otherwise it is the gap to the next upgrade, so
			// level 40 with an upgrade at 50 gives 10, and forceMaxLevel makes the button offer
			// all 10.
			levelUpAmount = (hero.Level == 0) ? 1 : upgrades[0].RequiredLevel - hero.Level;          
			maxLevelUpAllowed = levelUpAmount;
			forceMaxLevel = true;
			// Zero or negative means the upgrade is already reachable, so no levels are offered
			// and automatic buying is turned off.
			if (levelUpAmount <= 0)
			{
				levelUpAmount = 0;
				buyUpgradeAutomatically = false;
			}
			SetButtonStatesAndLevelUpText(e.Gold);
			DecrementUnbakeableComponents();
		}

		public void HeroLevelAmountEvent(ActiveCampaignData e, int levelAmount)
		{
			// An explicit amount always leaves forced level-to-upgrade mode before the new amount
			// is applied.
			forceMaxLevel = false;
			buyUpgradeAutomatically = false;
			if (levelAmount == -1) // reverse compatibility since the per level dialog collapses to the increment now.
			{ // we set to his value in Bulk level buttons. Is there a way to do reverse compatability in the event broadcaster?
				// This is a variable we should broadcast to HeroBox AS the event
				levelAmount = e.GameController.GameScreen.UIController.BottomBar.LevelUpAmount;
			}
			if (levelAmount == BottomBar.LEVEL_TO_UPGRADE)
			{
				LevelHeroToUpgradePressed(e, true);
				return;
			}
			levelUpAmount = levelAmount;
			SetButtonStatesAndLevelUpText(e.Gold);
		}

		private void UpgradeUnlocked(ActiveCampaignData e, UpgradeDef upgradeDef)
		{
			// Relays out at the stored size on any upgrade unlock, whatever the hero.
			Layout(layoutWidth, layoutHeight);
		}

		private void GoldChangedEvent(ActiveCampaignData e, Double amount)
		{
			SetButtonStatesAndLevelUpText(e.Gold);
		}

		private void MaxHeroLevelChanged(ActiveCampaignData e)
		{
			SetButtonStatesAndLevelUpText(e.Gold);
		}

		private void HeroChangedEvent(ActiveCampaignData acd, Hero hero)
		{
			// Compared by reference, so only the hero object bound to this box triggers a refresh.
			if (this.hero != hero)
			{
				//hero changed for a seat other than ours.
				return;
			}
			UpdateHero(hero, acd.Gold);
		}



		private void SeatChanged(ActiveCampaignData activeCampaign, int seatId) {

			// Rebinds the box to whoever now sits in its seat. Boxes with no hero do not react.
			if ( hero != null && hero.Def.SeatID == seatId) {
				Hide();
				Init( activeCampaign.GameController, activeCampaign.HeroHandler.GetHeroInSeat(seatId), activeCampaign.Gold);
			}

		}



	}
}
