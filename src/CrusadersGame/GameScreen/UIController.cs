/*
 * Builds and owns the game screen's UI overlay: the constructor creates the bars, popups,
 * notification stacks and chat box, and adds a subset of them to UILayer depending on console mode
 * and the action bar setting. Init attaches handlers to the campaign's event dispatcher, which
 * forward stat and area changes to the top and bottom bars. Clear detaches the same set of
 * handlers, so Init and Clear are called as a pair for each campaign. Layout places every
 * component from the screen size, the docked chat width and a bar scale, and stores the size so
 * later chat toggles can lay out again. Update ticks the children each frame, and the Show/Hide
 * pairs attach popups to UILayer and detach them, most after a fade-out.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen.Familiars;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using CrusadersGame.GameScreen.UIComponents.ChatBox;
using CrusadersGame.GameScreen.UIComponents.TopBar;
using CrusadersGame.GameScreen.UIComponents.UltimatesBar;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using BottomBar = CrusadersGame.GameScreen.UIComponents.BottomBar.BottomBar;
using ChatBox = CrusadersGame.GameScreen.UIComponents.ChatBox.ChatBox;
using TopBar = CrusadersGame.GameScreen.UIComponents.TopBar.TopBar;

namespace CrusadersGame.GameScreen {
	public class UIController {
		public Drawable UILayer;
		
		/// <summary>
		/// Created once and attached only by ShowSaveIndicator; Layout positions it at the
		/// bottom-right corner with a 10-pixel margin whether or not it is showing.
		/// </summary>
		SaveIndicator saveIndicator = new SaveIndicator();
		/// <summary>
		/// Attached only by ShowConnectionFailedIndicator; Layout raises it above the scaled bottom
		/// bar height.
		/// </summary>
		ConnectionFailedIndicator connectionFailedIndicator = new ConnectionFailedIndicator();

		private TopBar topBar;
		private BottomBar bottomBar;
		private UltimatesBar ultimatesBar;
		private InventoryButton inventoryButton;

		private ChatBox chatBox;

		protected CrusadersGameController gameController;

		private ActiveCampaignData activeCampaignData;

		protected NotificationManager notificationManager;

		private NotificationStackDisplay leftNotificationStack;
		private NotificationStackDisplay rightNotificationStack;

		protected HeroSummaryPopup heroSummaryPopUp;
		protected ConsoleHeroSummaryPopup consoleHeroSummaryPopup;

		protected HeroFormationAbilityPopup heroFormationAbilityPopUp;
		protected QuestDialogPopup questDialogPopUp;
		protected CinematicQuestPopUp cinematicQuestPopUp;
		protected CinematicPopup cinematicPopup;
		protected FamiliarDisplay familiarDisplay;
		protected FamiliarPopup familiarPopup;
		protected BossPowerupPopup bossPowerupPopup;

		/// <summary>
		/// Holds either 0 (docked chat closed or popped out) or 260 (docked chat open); Layout
		/// narrows the bottom bar by this value plus 2.
		/// </summary>
		private int chatAreaWidth = 0;

		/// <summary>
		/// Set by the first Layout and reset by Clear, so OnInitialLayoutComplete fires once per
		/// campaign cycle.
		/// </summary>
		private bool initialLayoutComplete = false;
		public Action OnInitialLayoutComplete;
		/// <summary>
		/// Kept from the last Layout so UpdateActionBarPosition can centre the action bar again
		/// without a full layout.
		/// </summary>
		float bottomBarWidth;

		/// <summary>
		/// Lets Init restore the saved chat state only on its first call.
		/// </summary>
		private bool firstInit = true;

		/// <summary>
		/// The right notification stack is created but not attached here; Init later detaches both
		/// stacks and re-attaches only the left one once the tutorial is done.
		/// </summary>
		public UIController(Drawable UILayer, CrusadersGameController gameController) {
			this.gameController = gameController;
			this.UILayer = UILayer;

			familiarDisplay = new FamiliarDisplay(gameController);
			familiarPopup = new FamiliarPopup(this);

			topBar = new TopBar(gameController);
			bottomBar = new BottomBar(gameController, this);
			ultimatesBar  = new UltimatesBar(this);
			inventoryButton = new InventoryButton(gameController);
			
			heroSummaryPopUp = new HeroSummaryPopup(this);
			heroFormationAbilityPopUp = new HeroFormationAbilityPopup(this);
			questDialogPopUp = new QuestDialogPopup(this);
			cinematicPopup = new CinematicPopup(this);
			cinematicQuestPopUp = new CinematicQuestPopUp();

			chatBox = new ChatBox(gameController);

			bossPowerupPopup = new BossPowerupPopup(gameController);

			notificationManager = new NotificationManager(this);
			
			leftNotificationStack = new NotificationStackDisplay(this);
			leftNotificationStack.SetAlignment(NotificationStackDisplay.LEFT);

			rightNotificationStack = new NotificationStackDisplay(this);
			rightNotificationStack.SetAlignment(NotificationStackDisplay.RIGHT);

			UILayer.addChild(bottomBar);
			
			// On console, neither the inventory button nor the ultimates bar is attached; Layout
			// detects whether the ultimates bar is attached through HasParent.
			if (!GameSettings.IsConsole) {
				UILayer.addChild(inventoryButton);

				if (UISettings.ActionBar == UISettings.ActionBarMode.Ultimates) {
					UILayer.addChild(ultimatesBar);
				}
			}
			
			UILayer.addChild(leftNotificationStack);
			UILayer.addChild(topBar);
			
			UILayer.addChild(familiarDisplay);			
			UILayer.addChild(chatBox);

			// Popping the chat out or back in goes through ToggleChatBox, which collapses the
			// docked area or restores it to 260.
			chatBox.PoppedOut += ToggleChatBox;

			// The console hero popup exists only on console, and every use of it sits behind an
			// IsConsole check.
			if (GameSettings.IsConsole) {
				consoleHeroSummaryPopup = new ConsoleHeroSummaryPopup();
			}
			
		}

		public TopBar TopBar {
			get { return topBar; }
		}

		public BottomBar BottomBar {
			get { return bottomBar; }
		}

		public InventoryButton InventoryButton {
			get { return inventoryButton; }
		}

		public UltimatesBar UltimatesBar {
			get { return ultimatesBar; }
		}

		public ChatBox ChatBox {
			get { return chatBox; }
		}


		public CrusadersGameController GameController {
			get { return gameController; }
		}

		public NotificationManager NotificationManager {
			get { return notificationManager; }
		}

		public NotificationStackDisplay LeftNotificationStack {
			get { return leftNotificationStack; }
		}

		public NotificationStackDisplay RightNotificationStack {
			get { return rightNotificationStack; }
		}

		public CinematicPopup CinematicPopup {
			get { return cinematicPopup; }
		}

		public FamiliarDisplay FamiliarDisplay {
			get { return familiarDisplay; }
		}

		public FamiliarPopup FamiliarPopup {
			get { return familiarPopup; }
		}

		/// <summary>
		/// A popped-out chat is popped back in before the docked area is toggled, so the button
		/// always acts on the docked chat.
		/// </summary>
		public void ChatBoxTogglePressed() {
			if (chatBox.IsPoppedOut) {
				chatBox.PopIn();
			}
			
			ToggleChatArea();
		}
		
		void ToggleChatArea() {
			// Traces: 0 and docked becomes 260; 260 becomes 0; 0 while still popped out stays 0.
			chatAreaWidth = (chatAreaWidth == 0 && !chatBox.IsPoppedOut) ? 260 : 0;
			ChatboxChanged();
		}
		
		void ToggleChatBox() {
			chatAreaWidth = chatBox.IsPoppedOut	? 0 : 260;
			ChatboxChanged();
		}

		/// <summary>
		/// Lays out again with the width and height stored by the last Layout, so Layout must have
		/// run first. A popped-out chat returns early, skipping connect or disconnect and the
		/// settings save. An open docked chat connects if needed, and a closed one disconnects.
		/// </summary>
		void ChatboxChanged() {
			Layout(width, height);

			if (chatBox.IsPoppedOut) {
				return;
			} else if (chatAreaWidth > 0) {
				if (!chatBox.ChatHandler.IsConnected)
					chatBox.Connect();
			} else {
				chatBox.Disconnect();
			}

			// The open state is saved locally, and the first Init reads it back to restore the
			// chat.
			GameSettings.ChatOpen = chatBox.IsPoppedOut || chatAreaWidth > 0;
			GameSettings.Instance.SaveLocalSettings();
		}

		/// <summary>
		/// Each subscription here has a matching removal in Clear; calling Init twice without Clear
		/// would attach each handler twice, so every event would update twice.
		/// </summary>
		public void Init(ActiveCampaignData activeCampaignData) {
			this.activeCampaignData = activeCampaignData;
			activeCampaignData.EventDispatcher.DPSChanged += DPSChangedEvent;
			activeCampaignData.EventDispatcher.PowerScoreChanged += PowerChangedEvent;
			activeCampaignData.EventDispatcher.ClickDamageChanged += ClickDamageChangedEvent;
			activeCampaignData.EventDispatcher.GoldChanged += GoldChangedEvent;
			activeCampaignData.EventDispatcher.AreaQuestUpdated += QuestDisplayEvent;
			activeCampaignData.EventDispatcher.AreaChanged += UpdateTopBar;
			// Both crit events share one handler, which simply refreshes the top bar.
			activeCampaignData.EventDispatcher.CritChanceChanged += UpdateCrits;
			activeCampaignData.EventDispatcher.CritMultiplierChanged += UpdateCrits;
			activeCampaignData.EventDispatcher.GoldMultiplierChanged += UpdateGoldMultiplier;
			activeCampaignData.EventDispatcher.AreaCompleted += OnAreaComplete;
			activeCampaignData.EventDispatcher.AdventureStatusChanged += OnObjectiveChange;

			// upgManager is created by its field initializer, so it exists before this call.
			upgManager.Init(gameController);

			topBar.Init(activeCampaignData);
			bottomBar.Init(activeCampaignData);
			ultimatesBar.Init();
			notificationManager.Init();
			inventoryButton.Init();
			familiarDisplay.Init();

			// The stacks are detached, and the left one is attached again only when the tutorial
			// is done; Clear cancels this callback if it is still pending.
			UILayer.removeChild(leftNotificationStack);
			UILayer.removeChild(rightNotificationStack);
			gameController.RunOnTutorialDone(AddNotificactionStacks);

			if (!GameSettings.IsConsole) {
				// Saved chat state is restored only on the first Init and never on console. Docked
				// chat is opened through ToggleChatArea, which needs chatAreaWidth at 0 to toggle
				// it on rather than off. Popped-out chat is restored with its saved position and
				// size.
				if (firstInit && GameSettings.ChatOpen && !GameSettings.ChatPoppedOut && chatAreaWidth == 0) {
					ToggleChatArea();
				} else if (firstInit && GameSettings.ChatOpen && GameSettings.ChatPoppedOut) {
					chatBox.PopOut();
					chatBox.Connect();
					chatBox.X = GameSettings.ChatX;
					chatBox.Y = GameSettings.ChatY;
					chatBox.Layout(GameSettings.ChatWidth, GameSettings.ChatHeight);
				}
			}

			firstInit = false;
		}

		public void GameScreenShown() {
			topBar.GameScreenShown();
			bottomBar.GameScreenShown();
		}

		void AddNotificactionStacks() {
			UILayer.addChild(leftNotificationStack);
		}

		/// <summary>
		/// Needs a prior Init, because the handlers are removed from the activeCampaignData that
		/// Init stored.
		/// </summary>
		public void Clear() {
			initialLayoutComplete = false;
			activeCampaignData.EventDispatcher.DPSChanged -= DPSChangedEvent;
			activeCampaignData.EventDispatcher.PowerScoreChanged -= PowerChangedEvent;
			activeCampaignData.EventDispatcher.ClickDamageChanged -= ClickDamageChangedEvent;
			activeCampaignData.EventDispatcher.GoldChanged -= GoldChangedEvent;
			activeCampaignData.EventDispatcher.AreaQuestUpdated -= QuestDisplayEvent;
			activeCampaignData.EventDispatcher.AreaChanged -= UpdateTopBar;
			activeCampaignData.EventDispatcher.CritChanceChanged -= UpdateCrits;
			activeCampaignData.EventDispatcher.CritMultiplierChanged -= UpdateCrits;
			activeCampaignData.EventDispatcher.GoldMultiplierChanged -= UpdateGoldMultiplier;
			activeCampaignData.EventDispatcher.AreaCompleted -= OnAreaComplete;
			activeCampaignData.EventDispatcher.AdventureStatusChanged -= OnObjectiveChange;

			leftNotificationStack.ClearItems(true);
			rightNotificationStack.ClearItems(true);
			topBar.Clear();
			bottomBar.Clear();
			notificationManager.Clear();
			familiarDisplay.Clear();
			// Stops a pending tutorial callback from attaching the left stack after the campaign
			// is cleared.
			gameController.CancelOnTutorialDone(AddNotificactionStacks);
		}
		
		private void GoldChangedEvent(ActiveCampaignData e, double amount) {
			// The flag is true only when gold increased.
			topBar.UpdateGold(e.Gold, amount > 0);
		}

		private void DPSChangedEvent(ActiveCampaignData e, bool countUpNumbers) {
			topBar.UpdateDPS(e.AttackBasedDPS, countUpNumbers);
		}

		private void PowerChangedEvent(ActiveCampaignData e, bool countUpNumbers) {
			topBar.UpdatePower(e.PowerScore, countUpNumbers);
		}

		private void ClickDamageChangedEvent(ActiveCampaignData e) {
			topBar.UpdateClickDamage(e.ClickDamage);
		}

		private void QuestDisplayEvent(ActiveCampaignData e, AreaLevel areaLevel) {
			topBar.UpdateQuest(e, areaLevel);
		}
		
		/// <summary>
		/// Runs on area change and lays out at the full screen size from GameSettings rather than
		/// the stored size. The quest popup opens only in condensed mode, and only when the new
		/// area is the highest one available.
		/// </summary>
		public void UpdateTopBar(ActiveCampaignData e, AreaLevel areaLevel, bool wasUserAction) {
			Layout(GameSettings.ScreenWidth, GameSettings.ScreenHeight);

			topBar.UpdateDisplay(e);
			topBar.UpdateNextAreaArrow();
			if(UISettings.CondensedQuestDisplay && areaLevel.Level == e.HighestAvailableAreaLevel) 
				topBar.ShowQuestPopup();
		}

		public void UpdateCrits(ActiveCampaignData e) {
			topBar.UpdateDisplay(e);
		}

		public void UpdateGoldMultiplier(ActiveCampaignData e) {
			bottomBar.UpdateDisplay(e);
			topBar.UpdateDisplay(e);
		}

		public void OnAreaComplete(ActiveCampaignData e, AreaLevel areaLevel) {
			topBar.ShowAreaCompleteText();
			topBar.UpdateMap(e);

			SoundPlayer.Instance.PlaySound(Sounds.AreaCompleted, 0.2f, true);
		}

		public void OnObjectiveChange(ActiveCampaignData e, AdventureDef def) {
			topBar.UpdateObjective(e);
		}

		/// <summary>
		/// Layout ends with this call, so each layout refreshes both bars from the stored campaign
		/// data.
		/// </summary>
		public void UpdateDisplay() {
			bottomBar.UpdateDisplay(activeCampaignData);
			topBar.UpdateDisplay(activeCampaignData);
		}

		public void Update(float timeElapsed) {
			ultimatesBar.Update(timeElapsed);
			bottomBar.Update(timeElapsed);
			leftNotificationStack.Update(timeElapsed);
			rightNotificationStack.Update(timeElapsed);
			topBar.Update(timeElapsed);
			chatBox.Update(timeElapsed);
			familiarDisplay.Update(timeElapsed);
		}
		
		public bool InitialLayoutComplete {
			get { return initialLayoutComplete; }
		}

		public Vector2 QuestDisplayPosition {
			get { 
				if(GameSettings.IsConsole) 
					return topBar.ObjectiveProgressBox.QuestDisplay.QuestIconPosition;
				
				return topBar.ObjectiveProgressBox.QuestDisplay.QuestIconPosition;
			}
		}

		/// <summary>
		/// Last size passed to Layout, reused by ChatboxChanged and GetCenterRegion.
		/// </summary>
		private int width, height;

		public void Layout(int width, int height) { 
			this.width = width;
			this.height = height;

			// The top bar gets 20 pixels of margin on each side.
			int padding = 20;

			heroSummaryPopUp.Layout(400, 435);
			heroFormationAbilityPopUp.Layout(380, 110);
			questDialogPopUp.Layout(600, 200);

			familiarPopup.Layout(440, 120);

			// The area scale determines how much area is on screen, but we don't want 
			// the size of the UI to change with it, so we get the min of this value and the UI scale.
			float barScale = (float)Math.Min(gameController.GameScreen.PlayerAreaScale, GameSettings.UIScale);

			int paddingFromQuestBar = 200;

			topBar.Layout(width - 2 * padding, height, barScale);
			topBar.X = padding;
			topBar.Y = 0;

			int chatAreaUsed = 0;
			chatAreaUsed = chatAreaWidth;

			// Example: width 1920 with docked chat at 260 gives 1920 - 262 = 1658.
			bottomBarWidth = width - (chatAreaUsed > 0 ? chatAreaUsed + 2 : 0);

			// Base bottom area height, 354 on console; the bottom bar gets it times barScale, e.g.
			// 245 * 0.8 = 196.
			int heightUsed = 245;
			if (GameSettings.IsConsole)
				heightUsed = 354;

			bottomBar.Layout((int)bottomBarWidth, (int)(heightUsed * barScale));
			bottomBar.X = 0;
			// The bar is anchored to the bottom edge by the height it reports, not by the height
			// it was given.
			bottomBar.Y = height - bottomBar.BarHeight;

			// Docked chat sits right of the bottom bar, 260 pixels high, with its top 2 pixels
			// lower than a flush bottom anchor.
			if (chatAreaUsed > 0) {
				int firstLineHeight = 260;

				if (!chatBox.IsPoppedOut) {
					UILayer.addChild(chatBox);
					chatBox.Layout(chatAreaUsed, firstLineHeight);
					chatBox.X = bottomBar.X + bottomBarWidth;
					chatBox.Y = height - firstLineHeight + 2;
				}
			} else {
				if (!chatBox.IsPoppedOut) {
					UILayer.removeChild(chatBox);
				}
			}

			// The ultimates bar and inventory button are centred as one group with a 5-pixel gap.
			// Example: bottom width 1658, bar 600, button 60 gives X = (1658 - 665) / 2 = 496.5
			// and the button at 1101.5. The button's X is set only when the ultimates bar is
			// attached.
			if (ultimatesBar.HasParent) {
				ultimatesBar.X = (bottomBarWidth - (ultimatesBar.Width + inventoryButton.Width + 5)) / 2;
				ultimatesBar.Y = bottomBar.Y - 27;
				
				inventoryButton.X = ultimatesBar.X + ultimatesBar.Width + 5;
			}
			
			inventoryButton.Y = bottomBar.Y - 27;
			
			notificationManager.Layout(width, height);
			leftNotificationStack.Y = bottomBar.Y;
			rightNotificationStack.Y = bottomBar.Y;

			// The right stack is anchored at the right screen edge.
			rightNotificationStack.X = width;

			saveIndicator.Y = height - saveIndicator.Height - 10;
			saveIndicator.X = width - saveIndicator.Width - 10;

			connectionFailedIndicator.Y = height - connectionFailedIndicator.Height - 10 - heightUsed * barScale;
			connectionFailedIndicator.X = width - connectionFailedIndicator.Width - 10;

			heroSummaryPopUp.X = width - heroSummaryPopUp.Width - 30;
			// Centres the popup between 200 pixels from the top and the unscaled bottom height.
			// Example: height 1080 and popup height 435 give 200 + (1080 - 200 - 245 - 435) / 2 =
			// 300.
			heroSummaryPopUp.Y = paddingFromQuestBar + (height - paddingFromQuestBar - heightUsed - heroSummaryPopUp.GetHeight()) / 2;

			if (GameSettings.IsConsole) {
				consoleHeroSummaryPopup.X = width - UIComponents.ConsoleHeroSummaryPopup.BaseWidth - 30;
				consoleHeroSummaryPopup.Y = paddingFromQuestBar + (height - paddingFromQuestBar - heightUsed - UIComponents.ConsoleHeroSummaryPopup.BaseHeight) / 2;
			}

			// Placed left of the hero summary popup: its own 380 width plus a 30-pixel gap.
			heroFormationAbilityPopUp.X = heroSummaryPopUp.X - 380 - 30;
			heroFormationAbilityPopUp.Y = heroSummaryPopUp.Y;

			questDialogPopUp.X = (width - questDialogPopUp.Width) / 2;
			questDialogPopUp.Y = bottomBar.Y - questDialogPopUp.Height - 30;

			int cinematicWidth = 600;
			// The cinematic popup fills from 40 pixels down to the bottom bar; on console it is
			// relaid from the top bar's height down to the bottom bar.
			int cinematicHeight = (int)(height - 40 - bottomBar.Height); 

			cinematicPopup.Layout(cinematicWidth, cinematicHeight);
			cinematicPopup.X = (width - cinematicWidth) / 2;
			cinematicPopup.Y = 40;

			if (GameSettings.IsConsole) {
				cinematicHeight = (int)(height - topBar.Height - bottomBar.BarHeight); 
				cinematicPopup.Layout(cinematicWidth, cinematicHeight);
				cinematicPopup.Y = topBar.Height;
			}

			cinematicQuestPopUp.X = 0;
			// A strip 50 pixels high, placed one third of the way down the remaining height.
			cinematicQuestPopUp.Y = (height - 50) / 3;
			cinematicQuestPopUp.Layout(width, 50);

			externalLinkNotification.X = 15;
			externalLinkNotification.Y = bottomBar.Y - externalLinkNotification.Height - 15;

			familiarPopup.X = (width - familiarPopup.Width) / 2;
			familiarPopup.Y = inventoryButton.Y - 160;

			familiarDisplay.ResolutionChanged(width, height);

			bossPowerupPopup.X = bottomBar.X;
			// Placed 100 scaled pixels above the inventory button, with the same width as the
			// bottom bar.
			bossPowerupPopup.Y = inventoryButton.Y - 100 * barScale;
			bossPowerupPopup.Layout((int)bottomBarWidth);

			UpdateDisplay();

			// Fires the callback only on the first layout after construction or Clear.
			if (!initialLayoutComplete) {
				initialLayoutComplete = true;
				if (OnInitialLayoutComplete != null)
					OnInitialLayoutComplete();
			}
		}

		/// <summary>
		/// Centres the pair again using the stored bottom width, this time with a 10-pixel gap, and
		/// leaves Y unchanged.
		/// </summary>
		public void UpdateActionBarPosition() {
			if(ultimatesBar.HasParent) {
				ultimatesBar.X = (bottomBarWidth - (ultimatesBar.Width + inventoryButton.Width + 10)) / 2;
				inventoryButton.X = ultimatesBar.X + ultimatesBar.Width + 10;
			}
		}

		public void ShowSaveIndicator() {
			this.UILayer.addChild(saveIndicator);
		}

		public void HideSaveIndicator() {
			this.UILayer.removeChild(saveIndicator);
		}

		public void ShowConnectionFailedIndicator() {
			connectionFailedIndicator.Show();
			UILayer.addChild(connectionFailedIndicator);
		}

		public void HideConnectionFailedIndicator() {
			UILayer.removeChild(connectionFailedIndicator);
			connectionFailedIndicator.Hide();
		}

		public void HideAdBuffDisplay() {
		}

		public void ShowAdBuffDisplay() {
		}

		protected ExternalLinkNotification externalLinkNotification = new ExternalLinkNotification();
		/// <summary>
		/// Built on first use and reused for every later RecordEvent call.
		/// </summary>
		Dictionary<string, object> externalLinkOpenedData;
		public void ShowExternalLinkNotification(string message, string link, float timeout) {
			if (externalLinkOpenedData == null) {
			externalLinkOpenedData = new Dictionary<string, object>{
					{"action", "notification_shown"}
				};
			}
			ServerRequests.Instance.RecordEvent(externalLinkOpenedData);

			externalLinkNotification.Init(message, link, timeout);
			UILayer.addChild(externalLinkNotification);
		}

		/// <summary>
		/// On console this hands off to the console popup and returns.
		/// </summary>
		public void ShowHeroSummaryPopUp(Hero hero) {
			if (GameSettings.IsConsole) {
				ShowConsoleHeroSummaryPopup(hero);
				return;
			}
			
			heroSummaryPopUp.Init(hero);
			heroSummaryPopUp.FadeIn();
			
			UILayer.addChild(heroSummaryPopUp);
			
			if (GameSettings.IsConsole) {
				heroSummaryPopUp.X = GameSettings.ScreenWidth - GameSettings.UnsafeSpaceSide - heroSummaryPopUp.Width;
				heroSummaryPopUp.Y = (GameSettings.ScreenHeight - heroSummaryPopUp.Width) / 2f;
			}
		}

		public void HideHeroSummaryPopUp() {
			if (GameSettings.IsConsole) {
				HideConsoleHeroSummaryPopup();
				return;
			}
			
			// Only an attached popup is hidden, and its removal from UILayer waits for the
			// fade-out to finish.
			if (heroSummaryPopUp.HasParent) {
				heroSummaryPopUp.FadeOut(() => {
					UILayer.removeChild(heroSummaryPopUp);
				});
			}
		}

		public void ShowConsoleHeroSummaryPopup(Hero hero) {
			consoleHeroSummaryPopup.Init(gameController, hero);
			consoleHeroSummaryPopup.Layout(ConsoleHeroSummaryPopup.BaseWidth, ConsoleHeroSummaryPopup.BaseHeight);
			UILayer.addChild(consoleHeroSummaryPopup);
		}

		public void HideConsoleHeroSummaryPopup() {
			if (consoleHeroSummaryPopup.HasParent) {
				UILayer.removeChild(consoleHeroSummaryPopup);
			}
		}

		public void ShowHeroFormationAbilityPopUp(Effect effect, Hero target) {
			heroFormationAbilityPopUp.Init(effect, target);
			heroFormationAbilityPopUp.FadeIn();
			UILayer.addChild(heroFormationAbilityPopUp);
		}

		public void HideHeroFormationAbilityPopUp() {
			if (heroFormationAbilityPopUp.HasParent) {
				heroFormationAbilityPopUp.FadeOut(() => {
					UILayer.removeChild(heroFormationAbilityPopUp);
				});
			}
		}

		public void ShowQuestDialogPopUp(QuestDef def) {
			questDialogPopUp.Init(def);
			questDialogPopUp.FadeIn();
			UILayer.addChild(questDialogPopUp);
		}

		public void HideQuestDialogPopUp() {
			if (questDialogPopUp.HasParent) {
				questDialogPopUp.FadeOut(() => {
					UILayer.removeChild(questDialogPopUp);
				});
			}
		}

		public void ShowCinematicPopup(CinematicDef def, Action callback, CinematicDef.CinematicSequenceType type) {
			cinematicPopup.Show(UILayer, def, callback, type);
		}

		public void ShowQuestPopUp(QuestDef def, System.Action onFinish) {
			UILayer.addChild(cinematicQuestPopUp);
			cinematicQuestPopUp.Show(def, onFinish);
		}

		/// <summary>
		/// Fires the tutorial event first, then inserts the popup ahead of familiarDisplay in
		/// UILayer's child list rather than appending it.
		/// </summary>
		public void ShowFamiliarPopup() {
			gameController.TutorialEvents.FireOpenFamiliars();
			familiarPopup.FadeIn();
			familiarPopup.Init();
			UILayer.addChildAt(familiarPopup,UILayer.getChildIndex(familiarDisplay)-1);
		}

		public void HideFamiliarPopup() {
			if (familiarPopup.HasParent) {
				familiarPopup.FadeOut(() => {
					UILayer.removeChild(familiarPopup);
				});
			}
		}

		/// <summary>
		/// The content is reset on every call, but the fade-in and attach happen only when the
		/// popup is not already shown.
		/// </summary>
		public void ShowBossPowerupPopup(Monster monster, double powerup) {	
			bossPowerupPopup.Init(monster, powerup);

			if (!bossPowerupPopup.HasParent) {
				bossPowerupPopup.FadeIn();
				UILayer.addChild(bossPowerupPopup);
			}
		}

		/// <summary>
		/// The entry for this monster is removed, and the popup fades out only once no entries
		/// remain.
		/// </summary>
		public void HideBossPowerupPopup(Monster monster) {
			if (bossPowerupPopup.HasParent) {
				bossPowerupPopup.Deinit(monster);
				
				if (bossPowerupPopup.Empty) {
					bossPowerupPopup.FadeOut(() => {
						UILayer.removeChild(bossPowerupPopup);		
					});
				}
			}
		}

		public Vector2 GetAdBuffDisplayPosition() {
			return new Vector2(0, 0);
		}

		/// <summary>
		/// Returns the band between the two bars. Example: screen 1080, top used 120, bottom used
		/// 196 gives y 120 and height (1080 - 196) - 120 = 764, using the stored width.
		/// </summary>
		public Rect GetCenterRegion() {
			var topHeightUsed = topBar.GetScreenHeightUsed();
			var bottomHeightUsed = GameSettings.ScreenHeight - bottomBar.GetScreenHeightUsed();
			return new Rect(0, topHeightUsed, width, bottomHeightUsed - topHeightUsed);
		}
		
		/// <summary>
		/// Initialized with gameController in Init; ShowUpgradeNotification forwards to it
		/// unchanged.
		/// </summary>
		UpgradeNotificationManager upgManager = new UpgradeNotificationManager();
		public void ShowUpgradeNotification(UpgradeDef data, int width, Vector2 nextDims, Vector2 origin) {
			upgManager.ShowUpgradeNotification(data, width, nextDims, origin);
		}
	}
}
