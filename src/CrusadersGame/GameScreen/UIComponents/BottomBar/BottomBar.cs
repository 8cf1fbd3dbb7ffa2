/*
 * Builds and lays out the game screen's bottom strip: a stretched background with chains and
 * mirrored garnish pieces, a narrow left column holding the formation save menu and a level-up
 * amount button, a right menu box, and the panels list (the hero panel) filling the middle. The
 * constructor adds children according to the Twitch-plays and console settings and calls Layout
 * once. Init must then run with the campaign data before the level-up cycling methods, because
 * they fire events through that data's dispatcher. Layout positions everything from a width and
 * height, and on console it also scales a separate background, places the card panel and starts a
 * particle effect.
 */
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen.VisualEffects;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Display.DrawableProperties;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class BottomBar : Drawable
	{
		protected Drawable background = new Drawable();
		protected Drawable formationBackground = new Drawable("BottomBarSide_BG");
		protected Drawable topGarnishLeft = new Drawable("BorderFlair_2");
		protected Drawable bottomGarnishLeft = new Drawable("BorderFlair_1");
		protected Drawable topGarnishRight = new Drawable("BorderFlair_2");
		protected Drawable bottomGarnishRight = new Drawable("BorderFlair_1");
		protected Drawable leftchains = new Drawable("BottomBar_ChainLeft");
		protected Drawable rightChains = new Drawable("BottomBar_ChainRight");
		protected HeroPanel heroPanel;
		protected List<BottomBarPanel> panels = new List<BottomBarPanel>();
		protected DrawableButton levelUpAmountButton = new DrawableButton("Button_SimpleBlue", String.Empty);
		protected KeyboardShortcutTooltip tooltip = new KeyboardShortcutTooltip();
		protected ActiveCampaignData activeCampaignData;
		protected UIController parentUIController;
		protected CrusadersGameController controller;
		protected FormationSaveMenu formationSaveMenu;
		protected BottomRightMenuBox rightPanel;
		private ConsoleCardPanel cardPanel;
		private BottomBarTopBoxLeft bottomBarTopBoxLeft;
		private BottomBarTopBoxRight bottomBarTopBoxRight;
		private int requestedWidth;
		private bool eventsInited = false;
		private Hero selectedHero;
		private Drawable panelLayer = new Drawable();
		private Drawable modeLayer = new Drawable();
		private ConsoleDPSMessage consoleDPSMessage = new ConsoleDPSMessage();
		private ConsoleSpellDamageMessage consoleSpellDamageMessage = new ConsoleSpellDamageMessage();
		private SimpleTween indicatorTween = new SimpleTween();

		/// <summary>
		/// Sentinel stored in the option list; when it is selected the button shows "Upg" instead
		/// of an "x" multiplier.
		/// </summary>
		public static readonly int LEVEL_TO_UPGRADE = -100;

		/// <summary>
		/// Order the level-up button steps through; the index wraps or clamps depending on which
		/// cycling method moves it.
		/// </summary>
		int[] levelUpOptions = new int[] { 1, 10, 25, 100, LEVEL_TO_UPGRADE };
		/// <summary>
		/// Starts from the saved setting and is used straight away as an index into levelUpOptions
		/// in the constructor, so the saved value has to lie in 0..4.
		/// </summary>
		int levelUpIndex = GameSettings.LevelupAmountIndex;
		int levelUpAmount = 1;

		/// <summary>
		/// Default bar height; the console branch raises it to 354, and Layout overwrites it with
		/// whatever height it is given.
		/// </summary>
		protected int barHeight = 245;

		public BottomBar(CrusadersGameController controller, UIController parentUIController)
		{
			this.controller = controller;
			this.parentUIController = parentUIController;

			heroPanel = new HeroPanel(this.controller);

			formationSaveMenu = new FormationSaveMenu(this.controller);
			rightPanel = new BottomRightMenuBox(this.controller);
			rightPanel.OnChatPressed = this.parentUIController.ChatBoxTogglePressed;
			background.LoadFromGraphicName("BottomBar_BG", -1, -1);
			background.NineRect = Drawable.DefaultNineRect;

			if (!GameSettings.IsTwitchPlays)
			{
				this.addChild(this.leftchains);
				this.addChild(this.rightChains);
			}
			this.addChild(this.background);
			this.addChild(this.topGarnishLeft);
			this.addChild(this.topGarnishRight);
			this.addChild(this.bottomGarnishLeft);
			this.addChild(this.bottomGarnishRight);

			if (!GameSettings.IsTwitchPlays)
			{
				this.addChild(this.formationBackground);
			}

			panels.Add(this.heroPanel);

			if (!GameSettings.IsTwitchPlays)
			{
				addChild(levelUpAmountButton);
				addChild(formationSaveMenu);
				addChild(rightPanel);
			}

			levelUpAmountButton.MatchTextSize = false;
			levelUpAmountButton.SetWidth(38);
			levelUpAmountButton.SetHeight(40);
			levelUpAmountButton.background.Events.MouseEnter += ShowKeyboardShortcutsTooltip;
			levelUpAmountButton.background.Events.MouseExit += HideKeyboardShortcutsTooltip;
			levelUpAmountButton.OnClick = LevelUpAmountButtonClicked;
			// Goes through the property rather than the field so the button text matches the
			// restored option.
			LevelUpAmount = levelUpOptions[levelUpIndex];

			this.formationBackground.NineRect = Drawable.DefaultNineRect;
			// Negative X scale mirrors the right-hand garnishes so they face the left ones.
			this.topGarnishRight.ScaleX *= -1;
			this.bottomGarnishRight.ScaleX *= -1;

			// On console the desktop pieces just added are taken off again and the hero panel
			// leaves panels, so Init, Clear and Layout skip it. A console background, card panel
			// and two top boxes replace them, and the bar gets taller.
			if (GameSettings.IsConsole)
			{
				removeChild(background);
				removeChild(leftchains);
				removeChild(rightChains);
				removeChild(topGarnishLeft);
				removeChild(topGarnishRight);
				removeChild(bottomGarnishLeft);
				removeChild(bottomGarnishRight);
				removeChild(formationBackground);
				removeChild(levelUpAmountButton);
				removeChild(formationSaveMenu);
				removeChild(rightPanel);
				panels.Remove(heroPanel);
				// consoleBackground is a field declared further down; field initializers run
				// before this constructor body, so it already exists here.
				addChild(consoleBackground);
				cardPanel = new ConsoleCardPanel(controller);
				addChild(cardPanel);

				bottomBarTopBoxLeft = new BottomBarTopBoxLeft(controller);
				bottomBarTopBoxRight = new BottomBarTopBoxRight(controller);

				barHeight = 354;
			}

			// Initial layout at screen width; Init repeats it.
			Layout(GameSettings.ScreenWidth, barHeight);
		}

		public HeroPanel HeroPanel
		{
			get
			{
				return heroPanel;
			}
		}

		public FormationSaveMenu FormationSaveMenu
		{
			get
			{
				return formationSaveMenu;
			}
		}

		public BottomRightMenuBox RightPanel
		{
			get
			{
				return rightPanel;
			}
		}

		public int LevelUpAmount
		{
			get
			{
				return levelUpAmount;
			}
			// Example: 100 gives "x100" in Tiamat12, 25 gives "x25" in Tiamat16, and
			// LEVEL_TO_UPGRADE (-100) is below 100, so it keeps Tiamat16 and shows "Upg".
			set
			{
				levelUpAmount = value;
				String fontStyle = "Tiamat16";
				if (levelUpAmount >= 100)
				{
					fontStyle = "Tiamat12"; //When we can't fit the whole "x100"
				}

				levelUpAmountButton.UseDropShadow = true;
				levelUpAmountButton.DropShadowTint = CrusadersGame.GameUtils.UIConstants.ButtonColors.BlueShadow;

				if (levelUpAmount != LEVEL_TO_UPGRADE)
				{
					levelUpAmountButton.SetButtonText("x" + levelUpAmount, fontStyle, "left");
				}
				else
				{
					levelUpAmountButton.SetButtonText("Upg", fontStyle, "left");
				}
			}
		}

		public ConsoleCardPanel CardPanel { get { return cardPanel; } }

		private void HideKeyboardShortcutsTooltip(Drawable e)
		{
			tooltip.RemoveFromParent();
		}

		private void ShowKeyboardShortcutsTooltip(Drawable e)
		{
		}

		/// <summary>
		/// Steps forward with wrap-around (index 4 goes back to 0), saves the index to local
		/// settings, refreshes the button text and fires the hero level amount event.
		/// activeCampaignData has to be set by Init first.
		/// </summary>
		public void LevelUpAmountButtonClicked()
		{
			levelUpIndex++;
			if (levelUpIndex == levelUpOptions.Length)
			{
				levelUpIndex = 0;
			}
			GameSettings.LevelupAmountIndex = levelUpIndex;
			GameSettings.Instance.SaveLocalSettings();
			LevelUpAmount = levelUpOptions[levelUpIndex];

			activeCampaignData.EventDispatcher.FireHeroLevelAmount(levelUpAmount);
		}

		/// <summary>
		/// Moves by dir and wraps at both ends; for example, index 0 with dir -1 becomes 4. The
		/// checks catch a step of one in either direction. Unlike the click handler, this does not
		/// save the index.
		/// </summary>
		public void CycleLevelUpAmount(int dir)
		{
			levelUpIndex += dir;
			if (levelUpIndex == levelUpOptions.Length)
			{
				levelUpIndex = 0;
			}

			else if (levelUpIndex < 0)
			{
				levelUpIndex = levelUpOptions.Length - 1;
			}

			LevelUpAmount = levelUpOptions[levelUpIndex];
			Debug.Log("New LevelUp Amount " + LevelUpAmount);
			activeCampaignData.EventDispatcher.FireHeroLevelAmount(levelUpAmount);
		}

		/// <summary>
		/// Clamps instead of wrapping, so index 4 with dir +1 stays at 4 and any dir lands in 0..4.
		/// The setting is not saved here either.
		/// </summary>
		public void ConsoleCycleLevelUpAmount(int dir)
		{
			levelUpIndex += dir;
			levelUpIndex = Math.Max(0, levelUpIndex);
			levelUpIndex = Math.Min(levelUpIndex, levelUpOptions.Length - 1);

			LevelUpAmount = levelUpOptions[levelUpIndex];
			Debug.Log("New LevelUp Amount " + LevelUpAmount);
			activeCampaignData.EventDispatcher.FireHeroLevelAmount(levelUpAmount);
		}

		/// <summary>
		/// Lays out again, stores the campaign data, initializes each panel and shows the hero
		/// panel. On console it then hooks the dispatcher events, selects the console default tab
		/// and formation mode, and initializes the card panel.
		/// </summary>
		public virtual void Init(ActiveCampaignData activeCampaignData)
		{
			Layout(GameSettings.ScreenWidth, barHeight);

			this.activeCampaignData = activeCampaignData;

			foreach (BottomBarPanel panel in panels)
			{
				panel.Init(activeCampaignData);
			}

			ShowHeroPanel();

			activeCampaignData.EventDispatcher.FireGoldChanged(0);

			if (GameSettings.IsConsole)
			{
				RegisterConsoleEvents(activeCampaignData);
				TabChanged(BottomBarTabs.BottomBarTab.ConsoleDefault);
				// Formation mode selects the left top box and calls TabChanged with Heros. On
				// console that shows the hero panel and then detaches it along with the side
				// controls.
				ModeChanged(GamePad.ConsoleCrusadersGameScreen.ScreenMode.Formation);

				cardPanel.Init(1);
			}
		}


		/// <summary>
		/// Forwards to each entry in panels; on console that list is empty after the constructor.
		/// </summary>
		public void Clear()
		{
			foreach (BottomBarPanel panel in panels)
			{
				panel.Clear();
			}
		}

		public int BarHeight
		{
			get { return barHeight; }
		}

		public float GetScreenHeightUsed()
		{
			return Height;
		}

		/// <summary>
		/// Positions pieces left to right: a 56-wide formation column, then the background starting
		/// 20 past it and ending 20 before the right box, with garnishes and chains at its edges
		/// and each panel filling it under a 5-pixel top inset. If the right box reports width 56,
		/// a width of 1920 gives background X 76 and width 1920 - 76 - 76 = 1768.
		/// </summary>
		public virtual void Layout(int width, int height)
		{
			requestedWidth = width;

			//The formation save menu on the left
			formationBackground.Width = 56;
			formationBackground.Height = height;
			formationBackground.X = 0;
			formationBackground.Y = 0;

			// (56 + 0) * 0.66 truncates to 36, which becomes the content width for the formation
			// column.
			int formationContentWidth = (int)((formationBackground.Width + formationBackground.X) * .66f);
			// The menu height leaves room for the level-up button plus 15 pixels below it.
			formationSaveMenu.Layout(formationContentWidth, (int)(height - levelUpAmountButton.Height - 15));
			// (0 + 56 - 36) / 2 - 4 = 6 centres the 36-wide content in the column, shifted 4 to
			// the left.
			formationSaveMenu.X = (formationBackground.X + formationBackground.Width - formationContentWidth) / 2 - 4;
			formationSaveMenu.Y = 10;
			// The button is made 4 wider than the content and centred under the menu; if it
			// reports width 40, X = 6 + (36 - 40) / 2 = 4.
			levelUpAmountButton.SetWidth(formationContentWidth + 4);
			levelUpAmountButton.X = formationSaveMenu.X + (formationContentWidth - levelUpAmountButton.Width) / 2;
			levelUpAmountButton.Y = height - levelUpAmountButton.Height - 5;


			rightPanel.Layout(56, height);

			// barHeight follows the latest layout height, so BarHeight and the next Init both use
			// it.
			barHeight = (int)height;
			//The base bar
			background.X = formationBackground.Width + 20;
			background.Y = 0f;
			background.Width = width - (formationBackground.Width + 20) - (Math.Abs(rightPanel.Width) + 20);
			background.Height = barHeight;

			topGarnishLeft.X = background.X - 9;
			topGarnishLeft.Y = background.Y + 2;
			bottomGarnishLeft.X = topGarnishLeft.X;
			bottomGarnishLeft.Y = height - 42;

			// The right garnishes are mirrored, so their X is set 7 past the background's right
			// edge instead of subtracting their width.
			topGarnishRight.X = (background.X + background.Width) + 7;
			topGarnishRight.Y = topGarnishLeft.Y;
			bottomGarnishRight.X = topGarnishRight.X;
			bottomGarnishRight.Y = bottomGarnishLeft.Y;

			rightPanel.X = width - rightPanel.Width;
			rightPanel.Y = 0f;

			leftchains.X = background.X - leftchains.Width;
			leftchains.Y = background.Y + 10;
			rightChains.X = (background.X + background.Width) - 3;
			rightChains.Y = background.Y + 10;

			foreach (BottomBarPanel panel in panels)
			{
				panel.Layout((int)background.Width, barHeight - 5);
				panel.X = background.X;
				panel.Y = background.Y + 5;
			}

			if (GameSettings.IsConsole)
			{
				// Console art scales uniformly by height over its 354 base, so height 354 gives
				// scale 1 and 177 gives 0.5. The background is anchored at Y = height.
				float scale = (float)height / consoleBarBaseHeight;
				consoleBackground.ScaleX = consoleBackground.ScaleY = scale;
				consoleBackground.Y = height;

				// Card size is the console hero panel's base size times the same scale, placed at
				// the bottom-left corner.
				int cardWidth = (int)(ConsoleHeroPanel.BaseWidth * scale);
				int cardHeight = (int)(ConsoleHeroPanel.BaseHeight * scale);

				cardPanel.Layout(cardWidth, cardHeight);
				cardPanel.X = 0;
				cardPanel.Y = height - cardHeight;

				// Setup runs on every console Layout, including the calls from the constructor and
				// Init.
				SetUpParticleSystem();

				// Particles spawn in a width by height/2 box starting at y = height. The spawn
				// rate replaces the 10 set during setup, so 1920 wide gives 38.4.
				Rect areaToTrack = new Rect(0, height, width, height / 2);
				system.SpawnShape = GameScreen.VisualEffects.ParticleSystem.GetBoxSpawnShape(areaToTrack);
				system.SpawnRate = width / 50f;

				StartParticleSystem();
			}
		}

		public void GameScreenShown()
		{
			heroPanel.GameScreenShown();
		}

		/// <summary>
		/// Hides every panel first. For Heros it shows the hero panel and re-adds the side controls
		/// with RemoveFromParent then addChild, which puts them after the hero panel in the child
		/// list; on console those children are removed again straight after. The other tabs leave
		/// everything hidden.
		/// </summary>
		public virtual void TabChanged(BottomBarTabs.BottomBarTab tab)
		{
			foreach (BottomBarPanel panel in panels)
			{
				panel.Hide();
			}
			switch (tab)
			{
				case BottomBarTabs.BottomBarTab.Heros:
					heroPanel.Show(this);
					if (!GameSettings.IsTwitchPlays)
					{
						formationSaveMenu.RemoveFromParent();
						addChild(formationSaveMenu);
						levelUpAmountButton.RemoveFromParent();
						addChild(levelUpAmountButton);
						rightPanel.RemoveFromParent();
						addChild(rightPanel);
					}
					if (GameSettings.IsConsole)
					{
						removeChild(heroPanel);
						removeChild(formationSaveMenu);
						removeChild(levelUpAmountButton);
						removeChild(rightPanel);
					}
					break;
				case BottomBarTabs.BottomBarTab.ConsoleAttack:
					break;
				case BottomBarTabs.BottomBarTab.ConsoleDefault:
					break;
				default:
					break;
			}
		}

		//When we open the game screen from the menu screen.
		public void ShowHeroPanel()
		{
			// Same re-add sequence as the Heros tab, but with no panels hidden first and no
			// console removal.
			heroPanel.Show(this);
			if (!GameSettings.IsTwitchPlays)
			{
				formationSaveMenu.RemoveFromParent();
				addChild(formationSaveMenu);
				levelUpAmountButton.RemoveFromParent();
				addChild(levelUpAmountButton);
				rightPanel.RemoveFromParent();
				addChild(rightPanel);
			}
		}

		public virtual void Update(float timeElapsed)
		{
			heroPanel.Update(timeElapsed);

			if (GameSettings.IsConsole) { cardPanel.Update(timeElapsed); }
		}

		/// <summary>
		/// Uses half the background width as local x (background.X is not added) and the
		/// background's top as y, then maps that point to global coordinates.
		/// </summary>
		public Vector2 GetAbilityBarPosition()
		{
			VectorD pos; pos = new VectorD();
			pos.x = background.Width / 2;
			pos.y = background.Y;

			pos = LocalToGlobal(pos);

			return new Vector2((float)pos.x, (float)pos.y);
		}

		public void ShowNewChestIndicator()
		{
		}

		public void FadeChestIndicator()
		{
		}

		public void RemoveChestIndicator()
		{
		}

		public void UpdateDisplay(ActiveCampaignData acd)
		{
		}

		#region Console Events

		/// <summary>
		/// eventsInited keeps the handlers from being attached a second time when Init runs again.
		/// </summary>
		private void RegisterConsoleEvents(ActiveCampaignData activeCampaignData)
		{
			if (!eventsInited)
			{
				activeCampaignData.EventDispatcher.HeroChanged += HeroChanged;
				activeCampaignData.EventDispatcher.HeroLevelAmount += HeroLevelAmount;
				activeCampaignData.EventDispatcher.GoldChanged += GoldChanged;
				activeCampaignData.EventDispatcher.ConsoleDragHeroChanged += ConsoleDragHeroChanged;
				activeCampaignData.EventDispatcher.DPSChanged += DPSChanged;
				activeCampaignData.EventDispatcher.HeroLeveled += DPSUserAction;
				activeCampaignData.EventDispatcher.ClickDamageChanged += ClickDamageChanged;

				eventsInited = true;
			}
		}

		private void ConsoleDragHeroChanged(ActiveCampaignData activeCampaignData, FormationSlot slot)
		{

		}

		private void HeroChanged(ActiveCampaignData activeCampaignData, Hero hero)
		{
		}

		private void HeroLevelAmount(ActiveCampaignData activeCampaignData, int data)
		{

		}

		private void GoldChanged(ActiveCampaignData activeCampaignData, double gold)
		{
		}

		private void DPSChanged(ActiveCampaignData activeCampaignData, bool up)
		{
		}

		private void DPSUserAction(ActiveCampaignData activeCampaignData, Hero hero)
		{
		}

		private void ClickDamageChanged(ActiveCampaignData activeCampaignData)
		{
		}

		#endregion

		#region ConsoleBarStuff

		/// <summary>
		/// Formation selects the left top box and shows the Heros tab; Attack selects the right box
		/// and the console attack tab. Both top boxes are created only in the console branch.
		/// </summary>
		public void ModeChanged(GamePad.ConsoleCrusadersGameScreen.ScreenMode mode)
		{
			switch (mode)
			{
				case GamePad.ConsoleCrusadersGameScreen.ScreenMode.Formation:
					bottomBarTopBoxLeft.Select();
					bottomBarTopBoxRight.Deselect();
					TabChanged(BottomBarTabs.BottomBarTab.Heros);
					break;
				case GamePad.ConsoleCrusadersGameScreen.ScreenMode.Attack:
					bottomBarTopBoxLeft.Deselect();
					bottomBarTopBoxRight.Select();
					TabChanged(BottomBarTabs.BottomBarTab.ConsoleAttack);
					break;
				default:
					break;
			}
		}

		public Hero SelectedHero { get { return selectedHero; } }

		/// <summary>
		/// Stores the hero for SelectedHero and hands it to the card panel, which exists only on
		/// console.
		/// </summary>
		public void HeroSelected(Hero hero, bool? currentlyDragging = null)
		{
			selectedHero = hero;
			cardPanel.SetHero(hero);

		}

		public void DpsMessageSetEnabled(bool enabled)
		{
		}

		#endregion

		#region ParticleSystem Stuffs

		private GameScreen.VisualEffects.ParticleSystem system = new GameScreen.VisualEffects.ParticleSystem();
		private Drawable consoleBackground = new Drawable("MainScreen_BottomBarBG");
		/// <summary>
		/// Matches the console barHeight of 354, so the default console layout draws the console
		/// art at scale 1.
		/// </summary>
		private int consoleBarBaseHeight = 354;

		/// <summary>
		/// Configures small red circles that start moving at -45 on y, live 10 time units and take
		/// their alpha from a three-key lerp with 0.5 jitter.
		/// </summary>
		private void SetUpParticleSystem()
		{
			system.SpawnRate = 10;
			system.SetParticleGraphic("circle_14");
			system.ScaleJitter = 0.1f;
			system.BaseScale = 0.2f;
			system.InitialVelocity = new Vector2(0, -45f);
			system.VelocityDamp = 0.003f;
			system.TimeToLive = 10;
			system.AlphaJitter = 0.5f;
			system.AlphaLerp = new FloatLerpSet();
			system.AlphaLerp.Add(0, 0);
			system.AlphaLerp.Add(1, 0.1f);
			system.AlphaLerp.Add(0, 1);

			system.TintLerp = new ColorLerpSet();
			system.TintLerp.Add(new Color(.75f, 0, 0));

			// Both inserts use the index just after consoleBackground. The layer, inserted second,
			// pushes the system one place later, so the order becomes background, particle layer,
			// system.
			addChildAt(system, getChildIndex(consoleBackground) + 1);
			addChildAt(system.ParticleLayer, getChildIndex(consoleBackground) + 1);

			ParticleEffector effector = new ParticleEffector();
			effector.ParticleUpdate = delegate (float time, Particle p)
			{
				// The sideways push is sin(age / lifetime) * 5; the ratio runs from 0 to 1, so the
				// push grows from 0 to about 4.2 each update.
				p.Velocity.x += (float)Math.Sin(p.TimeAlive / p.Lifetime) * 5f;
			};
		}

		private void StartParticleSystem()
		{
			system.Activate();
		}

		#endregion
	}
}
