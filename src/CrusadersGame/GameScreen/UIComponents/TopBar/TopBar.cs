/*
 * Builds the top HUD bar: the DPS menu box, the objective progress box, notifications, the active
 * buff bar, the event buff stack, the next-area arrow and the area-complete banner. On console,
 * the constructor swaps the desktop boxes for console subclasses and adds a campaign progress box.
 * Layout stores width, height and scale, then places the children relative to currentYoffset, and
 * the minimize tween animates that offset by calling Layout again on every step. Init subscribes
 * to campaign events and sets up the buff displays. The Update methods pass campaign values down
 * to the child boxes. When the current area is complete, the next-area arrow slides in and then
 * bobs until it is clicked; with auto-progress on, it slides away instead.
 */
#region Using Statements
using System;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.UIComponents.TopBar.DPSBox;
using CrusadersGame.GameScreen.UIComponents.TopBar.CampaignProgress;
using CrusadersGame.GameScreen.UIComponents.TopBar.ObjectiveProgress;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;
using CrusadersGame.Dialogs;
using UnityGameEngine.Core;
#endregion

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	public class TopBar : Drawable
	{
		protected CrusadersGameController gameController;
		
		protected AreaLevel areaLevel;
		
		protected TopNotificationStackDisplay notificationDisplay;
		protected DPSMenuBox dpsMenuBox;
		protected ObjectiveProgressBox objectiveProgressBox;
		protected ConsoleCampaignProgressBox consoleCampaignProgressBox;
		private EventBuffNotificationStack eventBuffNotificationStack;

		protected DrawableButton buffButton;
		protected Drawable buffButtonGlow;
		
		/// <summary>
		/// Toggle button; clicking it calls TransitionToNextArea, which moves to the next area
		/// level.
		/// </summary>
		protected DrawableButton nextAreaArrow = new DrawableButton("AreaCompleteArrow",string.Empty);
		
		protected ActiveBuffsBar activeBuffBar = new ActiveBuffsBar ();
		
		protected SimpleTween arrowAnim = new SimpleTween();
		/// <summary>
		/// Both arrow positions are recomputed in Layout when no minimize tween is running; these
		/// values are only the starting ones.
		/// </summary>
		private float nextAreaArrowStartPos = 400;
		private float nextAreaArrowEndPos = 700;
		private bool baked;
		private bool newStar;
		
		protected DrawableButton minimizeButton = new DrawableButton("Button_TinyDarkGray",string.Empty);
		protected bool minimized;
		/// <summary>
		/// A minimized bar is shifted 200 units upward; currentYoffset runs between this value and
		/// 0.
		/// </summary>
		protected const int minimizedOffset = -200;
		protected int currentYoffset;
		private AreaComplete areaComplete = new AreaComplete();
		private Drawable areaCompleteShadow = new Drawable();
		private float areaCompleteStartScale = 2.2f;
		private float areaCompleteEndScale = 1.5f;
		
		protected int width;
		protected int height;
		protected float scale;
		
		private Drawable nextAreaArrowStick = new Drawable("Button_XBOX_RSRight");

		private DropShadowText AlphaNotification = new DropShadowText();
		private bool firstRun = true;
		
		private DrawableButton bakeButton = new DrawableButton("Button_SimpleGreen","BAKE");
		private DrawableButton disableGameButton = new DrawableButton("Button_SimpleGreen","DISABLE GAME");
		
		public TopBar (CrusadersGameController gameController)
		{
			AlphaNotification.TextAreaWidth = GameSettings.ScreenWidth;
			AlphaNotification.SetText("Alpha Test - Do Not Distribute\nAll progress will be reset at end of alpha","Tiamat16","center",1);
			AlphaNotification.MouseEnabled = false;
			AlphaNotification.X = 0;
			
			this.gameController = gameController;
			isGamepadTraversible = true;
			dpsMenuBox = new DPSMenuBox(gameController);
			// Early layout before the first Layout call provides the real size and scale.
			dpsMenuBox.Layout(520,168);
			objectiveProgressBox = new ObjectiveProgressBox(gameController);
			
			notificationDisplay = new TopNotificationStackDisplay (gameController);

			eventBuffNotificationStack = new EventBuffNotificationStack (gameController);
			nextAreaArrow.IsToggle = true;
			nextAreaArrow.OnClick += TransitionToNextArea;
			// Each time the buff bar lays itself out, the event buff stack is moved to sit just
			// right of it.
			activeBuffBar.OnLayedOut = LayoutEventBuffNotifications;
			
			minimizeButton.OnClick = () => { SetMinimized(!minimized); };
			minimizeButton.MatchTextSize = false;
			minimizeButton.TextOffsetY = -1;
			minimizeButton.MinimumClickRegionSize = 2;
			minimizeButton.SetButtonText("-","Tiamat14","left",1);
			minimizeButton.Alpha = 0.5f;
			
			bakeButton.OnClick += BakeClicked;
			disableGameButton.OnClick += DisableGame;
			
			addChild(objectiveProgressBox);
			addChild(dpsMenuBox);
			addChild (notificationDisplay);
			addChild (minimizeButton);
			addChild(eventBuffNotificationStack);
			
			if (GameSettings.IsConsole)
			{
				// Removes the desktop boxes from the display list before the fields are replaced,
				// so only the console instances are drawn and returned by the properties.
				removeChild(dpsMenuBox);
				removeChild (notificationDisplay);
				removeChild (objectiveProgressBox);
				removeChild (minimizeButton);
				
				dpsMenuBox = new ConsoleDPSMenuBox(gameController);
				addChild(dpsMenuBox);
				
				objectiveProgressBox = new ConsoleObjectiveProgressBox(gameController);
				addChild(objectiveProgressBox);
				
				consoleCampaignProgressBox = new ConsoleCampaignProgressBox(gameController);
				addChild (consoleCampaignProgressBox);
			}
			
			// On both paths the minimize button ends up outside the display list, though
			// SetMinimized and Layout still update it.
			removeChild (minimizeButton);
		}
		public DrawableButton NextAreaArrow { get {return nextAreaArrow ;} }
		public TopNotificationStackDisplay NotificationDisplay { get {return notificationDisplay;} }
		public DPSMenuBox DPSMenuDisplay { get { return dpsMenuBox; } }
		public ObjectiveProgressBox ObjectiveProgressBox { get { return objectiveProgressBox;} }
		public ConsoleCampaignProgressBox ConsoleCampaignProgressBox { get { return consoleCampaignProgressBox;} }
		public ActiveBuffsBar ActiveBuffBar { get { return activeBuffBar; } }
		
		public Vector2 QuestDisplayPosition { get { return objectiveProgressBox.QuestDisplay.QuestIconPosition; } }
		public Vector2 GoldIconPosition { get { return dpsMenuBox.DPSDisplay.GoldIconPosition; } }
		public Vector2 ChestButtonPosition { get { return dpsMenuBox.DPSBoxMenu.ChestButtonPosition; } }

		private void DisableGame()
		{
			if (gameController.Game.OnGameEnabled != null)
			{
				gameController.Game.OnGameEnabled(false);
			}
		}
		
		private void BakeClicked()
		{
			// Each click toggles between baking the live effects and removing the baked frame, and
			// the label follows the state.
			if (!baked)
			{
				BakeLiveEffects();
				baked = true;
				bakeButton.SetButtonText("UNBAKE");
			}
			else
			{
				RemoveBakedFrame();
				baked = false;
				bakeButton.SetButtonText("BAKE");
			}
		}
		
		private void BuffInventoryChangedEvent(ActiveCampaignData e, BuffDef data)
		{
		}

		public void HideMapDisplay()
		{
		}
		
		public void ShowMapDisplay()
		{
		}
		
		public void HideObjectiveDisplay()
		{
		}
		
		public void ShowObjectiveDisplay ()
		{
		}
		
		private void AddActiveBuffs ()
		{
			addChildAt (activeBuffBar,0);
		}
		
		void OnSettingsButtonClick ()
		{
			GameDialogs.Instance.ShowSettingsDialog(gameController);
		}
		
		public float GetScreenHeightUsed()
		{
			// Fixed heights: 140 with the condensed map display, 155 without it.
			if (UISettings.CondensedMapDisplay)
			{
				return 140f;
			}
			else
			{
				return 155f;
			}
		}
		
		public bool Minimized { get { return minimized; } set { SetMinimized(value); } }
		
		private SimpleTween minimizeTween = new SimpleTween();
		
		public void SetMinimized(bool minimized, bool fast = false)
		{
			// Returns early when the state is unchanged, so repeating a call does not restart the
			// tween.
			if (this.minimized == minimized) return;
			this.minimized = minimized;
			minimizeButton.SetButtonText(minimized?"+":"-","Tiamat14","left",1);
			
			int targetYOffset = minimized ? minimizedOffset : 0;
			
			if (fast)
			{
				this.currentYoffset = targetYOffset;
			}
			else
			{
				int startY = currentYoffset;
				// The duration scales with the distance left: the full 200 takes 0.75 s, while
				// going from -100 back to 0 takes 0.75 × 100/200 = 0.375 s.
				int deltaY = Math.Abs(targetYOffset-startY);
				
				float time = 0.75f * ((float)deltaY/Math.Abs(minimizedOffset));
				
				// Every tween step calls Layout again with the stored width, height and scale, so
				// Layout must have run once before minimizing.
				minimizeTween.Init((float y) => { currentYoffset = (int)y; Layout (width,height,scale); },SimpleTween.EaseLinear,startY,targetYOffset,time, false);
			}
			
			// Lays out at once; on the fast path this applies the final offset without any
			// animation.
			Layout(width,height,scale);
		}
		
		public virtual void Layout(int width, int height,float scale = 1)
		{
			this.width = width;
			this.height = height;
			this.scale = scale;
			
			dpsMenuBox.X = 0;
			dpsMenuBox.Y = currentYoffset;
			dpsMenuBox.Layout((int)(480*scale),(int)(168*scale));
			
			minimizeButton.X = -minimizeButton.Width-1;
			minimizeButton.Y = 5;
			
			objectiveProgressBox.Layout((int)(520*scale),(int)(objectiveProgressBox.FixedHeight * scale));
			// Right-aligns the objective box; with width 1920 and scale 1, X = 1920 − 520 = 1400.
			objectiveProgressBox.X = width-(520*scale);
			objectiveProgressBox.Y = currentYoffset;
			
			int dpsRight = (int)(dpsMenuBox.X+dpsMenuBox.Width);
			
			nextAreaArrow.Y = objectiveProgressBox.Height;
			
			// Skipped while the minimize tween runs, so the per-step layouts leave the arrow's
			// start, end and position alone.
			if (!minimizeTween.Active) 
			{
				// The arrow starts just right of centre, half the area-complete icon's width past
				// width / 2.
				nextAreaArrowStartPos = (width / 2) + areaComplete.AreaCompleteIcon.Width / 2;
				SetNextAreaArrowX(nextAreaArrowStartPos);
				nextAreaArrowEndPos = width - nextAreaArrow.Width;
				areaComplete.Layout(width+40,80);
			}
			
			activeBuffBar.X = objectiveProgressBox.X;
			activeBuffBar.Y = objectiveProgressBox.Y + objectiveProgressBox.Height;
			
			LayoutEventBuffNotifications ();
			
			notificationDisplay.X = objectiveProgressBox.X - 10;
			notificationDisplay.Y = currentYoffset;
			
			areaComplete.X = -20;
			areaComplete.Y = nextAreaArrow.Y + (nextAreaArrow.Height-80)/2f;
			
			// Console overrides the desktop positions: the boxes sit at
			// GameSettings.UnsafeSpaceEnd instead of currentYoffset and use console sizes.
			if (GameSettings.IsConsole)
			{
				consoleCampaignProgressBox.Y = GameSettings.UnsafeSpaceEnd;
				consoleCampaignProgressBox.Layout ((int)(562*scale),(int)(124*scale));
				// Centres the campaign box on screen, shifted 20 to the left.
				consoleCampaignProgressBox.X = -20 + GameSettings.ScreenWidth/2 - consoleCampaignProgressBox.Width/2;
				
				dpsMenuBox.X = -20;
				dpsMenuBox.Y = GameSettings.UnsafeSpaceEnd;
				dpsMenuBox.Layout((int)(680*scale),(int)(154*scale));
				
				objectiveProgressBox.Y = GameSettings.UnsafeSpaceEnd;
				objectiveProgressBox.Layout((int)(680*scale),(int)(154*scale));
				
				// Right-aligns the objective box against the screen width, minus 20.
				objectiveProgressBox.X = -20 + GameSettings.ScreenWidth - objectiveProgressBox.Width;
				
				nextAreaArrow.Y = objectiveProgressBox.Y + objectiveProgressBox.Height;
				if (!minimizeTween.Active) 
				{
					// On console the arrow stops 90 × scale earlier, which leaves room for things
					// to its right.
					nextAreaArrowEndPos = width - nextAreaArrow.Width - 90*scale;
				}
				
				nextAreaArrowStick.Y = nextAreaArrow.Y + (nextAreaArrow.Height-nextAreaArrowStick.Height)/2;
				
				activeBuffBar.X = width-(520*scale);
				activeBuffBar.Y = currentYoffset;
				
				notificationDisplay.X = width - 10;
				notificationDisplay.Y = currentYoffset;
	
				areaComplete.X = -20;
				areaComplete.Y = nextAreaArrow.Y + (nextAreaArrow.Height-80)/2f;
			}
			
			bakeButton.X = 20;
			// Puts the bake button 10 below the bottom of the DPS box.
			bakeButton.Y = (dpsMenuBox.Y+dpsMenuBox.Height)+10;
		}
		
		public void GameScreenShown()
		{
			objectiveProgressBox.AllowBaking();
			dpsMenuBox.AllowBaking();
		}
		
		public void ShowQuestPopup()
		{
			objectiveProgressBox.QuestDisplay.ShowQuestDescriptionPopup();
			firstRun = false;
		}
		
		public void UpdateNextAreaArrow()
		{
			if (gameController.ActiveCampaignData.CurrentArea.IsComplete) 
			{
				ShowNextAreaArrow();
			}
			else
			{
				HideNextAreaArrow();
			}
		}

		public void ShowAreaCompleteText()
		{
			// A tutorial option can block the area-complete banner and the arrow that comes with
			// it.
			if (gameController.TutorialActive && gameController.TutorialController.Option("block_next_area")) return;
			
			areaComplete.Show(this);
			if (!gameController.Area.WaitingForBossChest)
			{				
				// The arrow follows after 0.5 s; while the area is waiting for a boss chest, no
				// arrow is scheduled here.
				new SimpleTimer(.5f,ShowNextAreaArrow);
			}
		}
		
		private void LayoutEventBuffNotifications ()
		{
			eventBuffNotificationStack.X = activeBuffBar.X+activeBuffBar.Width + 4;
			eventBuffNotificationStack.Y = activeBuffBar.Y;
			eventBuffNotificationStack.Layout();
		}	

		private bool eventsAdded;
		public void Init (ActiveCampaignData activeCampaignData)
		{	
			this.activeCampaignData = activeCampaignData;
			// Subscribes only once, even when Init is called again for later campaign data.
			if (!eventsAdded)
			{
				activeCampaignData.EventDispatcher.BuffInventoryChanged += BuffInventoryChangedEvent;
				eventsAdded = true;
			}
			
			eventBuffNotificationStack.Init(gameController);
			activeBuffBar.Init(activeCampaignData.UserData,gameController);
	
			if (!CrusadersGame.User.UserData.Instance.StatHandler.BuffInventoryShown && UISettings.ShowBuffSelectButton)
			{
				removeChild(buffButton);
			}
			
			// Inserts the buff bar at child index 0, ahead of the other children.
			AddActiveBuffs ();
			if (UISettings.ShowBuffSelectButton)
			{
				removeChild(buffButton);
				removeChild(buffButtonGlow);
			}
			
			dpsMenuBox.Init (activeCampaignData);
		}

		public void Clear ()
		{	
			notificationDisplay.ClearItems(true);
		}
		
		ActiveCampaignData activeCampaignData;
		
		public void ShowNextAreaArrow()
		{				
			if (gameController.TutorialActive && gameController.TutorialController.Option("block_next_area"))
			{
				return;
			}
			
			// Places the arrow again just under the objective box before adding it, because that
			// box may have been laid out again.
			nextAreaArrow.Y = objectiveProgressBox.Y+objectiveProgressBox.Height;
			addChild(nextAreaArrow);
			SlideArrowCenterToLeft();
			
			if (gameController.TutorialActive)
			{
				gameController.TutorialEvents.FireTutorialClipAvailable("next_area_arrow");
			}
		}
		
		private void SlideArrowCenterToLeft()
		{
			SetNextAreaArrowX(nextAreaArrowStartPos);
			// The tween's time scale is the reciprocal of the game's time-scale multiplier; a
			// multiplier of 2 gives 0.5.
			arrowAnim.TimeScale = 1f/gameController.Game.CurrentTimeScaleMultiplier;
			// Eases out from the start to the end position over 0.7 s, then hands over to
			// AnimateArrow.
			arrowAnim.Init(SetNextAreaArrowX,SimpleTween.QuadEaseOut,nextAreaArrowStartPos, nextAreaArrowEndPos,0.7f, false);
			arrowAnim.OnFinish += AnimateArrow;
		}
		
		public void HideNextAreaArrow()
		{
			arrowAnim.TimeScale = 1f/gameController.Game.CurrentTimeScaleMultiplier;
			// Slides from the current X to two arrow widths past the end over 0.2 s, then removes
			// the arrow and, on console, the stick icon.
			arrowAnim.Init(SetNextAreaArrowX,SimpleTween.EaseLinear,nextAreaArrow.X, nextAreaArrowEndPos + nextAreaArrow.Width*2,0.2f, false);
			arrowAnim.OnFinish = () => { arrowAnim.Stop(); removeChild(nextAreaArrow); if (GameSettings.IsConsole) removeChild(nextAreaArrowStick);};
		}
		
		private void AnimateArrow()
		{
			if (UserOptions.AutoProgress)
			{
				// With auto-progress on, the arrow leaves after its first slide-in instead of
				// bobbing.
				HideNextAreaArrow();
			}
			else
			{
				arrowAnim.TimeScale = 1f/gameController.Game.CurrentTimeScaleMultiplier;
				// sin(v) for v from 0 to π rises from 0 to 1 and falls back, so the arrow moves
				// out to 15 units right of the end position and returns over 1.2 s; OnFinish
				// repeats this.
				arrowAnim.Init(v => {SetNextAreaArrowX((float)Math.Sin(v) * 15f + nextAreaArrowEndPos);},SimpleTween.QuadEaseInOut,0,(float)(Math.PI),1.2f, false);
				arrowAnim.OnFinish = AnimateArrow;
				
				// Adds the right-stick icon only once, placed 10 units left of the arrow.
				if (GameSettings.IsConsole && !nextAreaArrowStick.HasParent)
				{
					addChild(nextAreaArrowStick);
					nextAreaArrowStick.play(Drawable.PlayMode.Forwards);
					nextAreaArrowStick.X = nextAreaArrow.X-10 - nextAreaArrowStick.Width;
				}
			}
		}
		
		
		private void SetNextAreaArrowX (float x) 
		{ 
			nextAreaArrow.X = x;
			
			// Tells the tutorial about every move so its clip can follow the arrow.
			if (gameController.TutorialActive)
			{
				gameController.TutorialEvents.FireTutorialClipChanged("next_area_arrow");
			}
		}
		
		private void TransitionToNextArea ()
		{			
			gameController.TutorialEvents.FireNextAreaArrowClicked();
			
			// areaLevel comes from UpdateDisplay; the arrow is hidden only when switching to the
			// next level succeeds.
			if (gameController.SetActiveAreaByID(areaLevel.Level + 1,true))
			{
				HideNextAreaArrow();
			}
		}
		
		public void UpdateDisplay(ActiveCampaignData acd)
		{
			// Stores the current area so TransitionToNextArea can work out the next level.
			areaLevel = acd.CurrentArea;
			dpsMenuBox.UpdateDisplay(acd);
			
			if (GameSettings.IsConsole)
			{
				// On console the console box is filled here, and the standard box below is filled
				// as well.
				consoleCampaignProgressBox.QuestDisplay.Init(acd.CurrentArea);
				consoleCampaignProgressBox.AreaLevelBar.Init(acd.CurrentArea,acd.HighestAvailableAreaLevel,-1);
				consoleCampaignProgressBox.Init(acd.CurrentObjective);
				
			}
			objectiveProgressBox.QuestDisplay.Init(acd.CurrentArea);
			objectiveProgressBox.AreaLevelBar.Init(acd.CurrentArea,acd.HighestAvailableAreaLevel,-1);
			objectiveProgressBox.Init(acd.CurrentObjective);
			
			UpdateObjective(acd);
		}
		
		public void UpdateObjective(ActiveCampaignData acd)
		{
			if (GameSettings.IsConsole)
			{
				consoleCampaignProgressBox.UpdateObjective(acd.CurrentObjective);
			}
			objectiveProgressBox.UpdateObjective(acd.CurrentObjective);
			dpsMenuBox.UpdateObjective(acd.CurrentObjective);
		}
		
		public void UpdateMap(ActiveCampaignData acd)
		{
			if (GameSettings.IsConsole)
			{
				// Unlike UpdateDisplay, this refreshes only one area level bar, depending on the
				// platform.
				consoleCampaignProgressBox.AreaLevelBar.Init(acd.CurrentArea,acd.HighestAvailableAreaLevel,-1);
			}
			else
			{
				objectiveProgressBox.AreaLevelBar.Init(acd.CurrentArea,acd.HighestAvailableAreaLevel,-1);
			}
		}
		
		public void UpdateDPS (double dps, bool countUpNumbers)
		{
			dpsMenuBox.DPSDisplay.SetDPS (dps, countUpNumbers);
		}
		
		public void UpdatePower(double power, bool countUpNumbers)
		{
			dpsMenuBox.DPSDisplay.SetPower (power, countUpNumbers);
		}
		
		public void UpdateClickDamage (double clickDamage)
		{
			dpsMenuBox.DPSDisplay.SetClickDamage (clickDamage, true);
		}
		
		public void UpdateGold (double amount, bool flash)
		{
			dpsMenuBox.DPSDisplay.SetGold (amount, flash);
		}
		
		public void UpdateQuest (ActiveCampaignData acd, AreaLevel areaDef)
		{
			objectiveProgressBox.QuestDisplay.UpdateDisplay(areaDef);
		}

		public void Update (float timeElapsed)
		{
			if (GameSettings.IsConsole)
			{
				consoleCampaignProgressBox.Update(timeElapsed);
			}
			objectiveProgressBox.Update(timeElapsed);
		}
		
		public Vector2 GetQuestDisplayPostionInWorldCoords ()
		{
			// Adds up the offsets of the box, the quest display and the quest text, then half the
			// text width to reach the text's horizontal centre; TopBar's own position is not
			// added.
			float y = objectiveProgressBox.Y;
			y += objectiveProgressBox.QuestDisplay.Y;
			y += objectiveProgressBox.QuestDisplay.QuestText.Y;
			
			float x = objectiveProgressBox.X;
			x += objectiveProgressBox.QuestDisplay.X;
			x += objectiveProgressBox.QuestDisplay.QuestText.X;
			x += objectiveProgressBox.QuestDisplay.QuestText.TextAreaWidth / 2;
			
			return new Vector2(x, y);
		}
    }
}
