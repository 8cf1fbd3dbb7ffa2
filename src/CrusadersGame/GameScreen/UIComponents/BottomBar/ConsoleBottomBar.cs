/*
 * Console version of the bottom bar. It strips the base bar's decorations, formation pieces and
 * right panel, and adds its own background. It uses three panels (default, attack and hero), shown
 * one at a time inside panelLayer. A mode layer holds two top boxes that mark the selected screen
 * mode. Init subscribes to campaign events once, then switches tab and mode. Those events are
 * forwarded to the hero and attack panels. Layout gives every panel a fixed height with a width
 * scaled from ConsoleHeroPanel's base aspect, anchors the panels to the bottom, and then rebuilds
 * and starts the particle system.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityGameEngine.Display;
using UnityEngine;
using CrusadersGame.GameScreen.UIComponents.TopBar.ObjectiveProgress;
using CrusadersGame.GameScreen.VisualEffects;
using UnityGameEngine.Utilities;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using static CrusadersGame.GamePad.ConsoleCrusadersGameScreen;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.HeroDialog;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar {
	public class ConsoleBottomBar : BottomBar {
		private Drawable consoleBackground = new Drawable ("MainScreen_BottomBarBG");
		protected ConsoleObjectiveProgressBox objectiveProgressBox;

		private ConsoleAttackPanel attackPanel;
		private ConsoleDefaultPanel defaultPanel;
		private ConsoleHeroPanel consoleHeroPanel;
		private BottomBarTopBoxLeft bottomBarTopBoxLeft;
		private BottomBarTopBoxRight bottomBarTopBoxRight;
		/// <summary>
		/// Keeps RegisterEvents from subscribing again on a repeated Init, which would make each
		/// event reach the panels twice.
		/// </summary>
		private bool eventsInited = false;
		private int requestedWidth;
		private int panelWidth;
		private int panelHeight;
		protected AreaLevel areaLevel;
		private Drawable panelLayer = new Drawable();
		private Drawable modeLayer = new Drawable ();
		private CrusadersGame.GameScreen.VisualEffects.ParticleSystem system = new CrusadersGame.GameScreen.VisualEffects.ParticleSystem ();

		public ConsoleObjectiveProgressBox ObjectiveProgressBox {
			get {
				return this.objectiveProgressBox;
			}
		}

		public ConsoleHeroPanel ConsoleHeroPanel {
			get {
				return this.consoleHeroPanel;
			}
		}

		/// <summary>
		/// Does nothing unless the hero panel is the one currently shown.
		/// </summary>
		public void ShowNextHeroUpgrade() {
			if (this.consoleHeroPanel.IsShown) {
				this.consoleHeroPanel.ShowNextUpgrade();
			}
		}

		public ConsoleBottomBar(CrusadersGameController controller, UIController parentUIController) : base (controller, parentUIController) {
			this.removeChild (this.background);
			this.removeChild (this.leftchains);
			this.removeChild (this.rightChains);
			this.removeChild (this.topGarnishLeft);
			this.removeChild (this.topGarnishRight);
			this.removeChild (this.bottomGarnishLeft);
			this.removeChild (this.bottomGarnishRight);
			this.removeChild (this.formationBackground);
			this.removeChild (this.levelUpAmountButton);
			this.removeChild (this.formationSaveMenu);
			this.removeChild (this.rightPanel);

			this.addChild (this.consoleBackground);
			// The base hero panel is dropped from panels so the Layout and TabChanged loops never
			// lay it out or show it; consoleHeroPanel takes its place.
			this.panels.Remove(this.heroPanel);
			this.defaultPanel = new ConsoleDefaultPanel(controller);
			this.attackPanel = new ConsoleAttackPanel(controller);
			this.consoleHeroPanel = new ConsoleHeroPanel(controller);
			this.panels.Add(this.defaultPanel);
			this.panels.Add(this.attackPanel);
			this.panels.Add(this.consoleHeroPanel);

			this.bottomBarTopBoxLeft = new BottomBarTopBoxLeft (controller);
			this.modeLayer.addChild (this.bottomBarTopBoxLeft);

			this.bottomBarTopBoxRight = new BottomBarTopBoxRight (controller);
			this.modeLayer.addChild (this.bottomBarTopBoxRight);

			// The mode layer is added after the panel layer, so the top boxes come later in child
			// order than the panels.
			this.addChild (this.panelLayer);
			this.addChild (this.modeLayer);
			this.barHeight = 354;
		}

		public override void Init (ActiveCampaignData activeCampaignData) {		
			base.Init (activeCampaignData);

			this.RegisterEvents (activeCampaignData);

			// The default tab is shown only briefly. ModeChanged(Formation) selects the hero tab
			// right away, so the hero panel is the one visible after Init.
			this.TabChanged (BottomBarTabs.BottomBarTab.ConsoleDefault);

			this.ModeChanged (ScreenMode.Formation);
		}

		void RegisterEvents (ActiveCampaignData activeCampaignData) {
			if (!this.eventsInited) {
				activeCampaignData.EventDispatcher.HeroChanged += new ActiveCampaignEventDispatcher.EventHandler<Hero>(this.HeroChanged);
				activeCampaignData.EventDispatcher.HeroLevelAmount += new ActiveCampaignEventDispatcher.EventHandler<int>(this.HeroLevelAmount);
				activeCampaignData.EventDispatcher.GoldChanged += new ActiveCampaignEventDispatcher.EventHandler<double>(this.GoldChanged);
				activeCampaignData.EventDispatcher.ConsoleDragHeroChanged += new ActiveCampaignEventDispatcher.EventHandler<FormationSlot>(this.ConsoleDragHeroChanged);
				this.eventsInited = true;
			}
		}

		void ConsoleDragHeroChanged (ActiveCampaignData e, FormationSlot slot) {
			// A non-null slot is passed to the panel as true, and a null slot as false.
			this.consoleHeroPanel.DragChanged (e, !(slot == null));
		}

		void HeroChanged (ActiveCampaignData e, Hero data) {
			this.consoleHeroPanel.HeroChanged (e, data);
		}

		void HeroLevelAmount(ActiveCampaignData e, int data) {
			this.consoleHeroPanel.HeroLevelAmount (e, data);
			this.attackPanel.HeroLevelAmount (e, data);
		}

		void GoldChanged (ActiveCampaignData e, double gold) {
			// The hero panel takes gold as a boxed object, while the attack panel takes the double
			// directly.
			this.consoleHeroPanel.GoldChanged (e, (object)gold);
			this.attackPanel.GoldChanged (e, gold);
		}

		public override void Layout(int width, int height) {
			this.consoleBackground.Y = height;

			this.panelHeight = 292;
			// Panel width keeps ConsoleHeroPanel's base aspect ratio at a fixed height of 292. For
			// example, base dimensions of 652 by 292 would give a deformation of 1 and a width of
			// 652.
			float deformation = (float)this.panelHeight / ConsoleHeroPanel.BaseHeight;
			this.panelWidth = (int)(ConsoleHeroPanel.BaseWidth * deformation);

			foreach(BottomBarPanel panel in this.panels) {
				panel.Layout(this.panelWidth, this.panelHeight);
				panel.X = 0;
				// Every panel sits at x 0 with its bottom edge at the given height.
				panel.Y = height - this.panelHeight;
			}

			this.bottomBarTopBoxLeft.Layout (355, 97);
			this.bottomBarTopBoxRight.Layout (355, 97);
			// The right box is placed against GameSettings.ScreenWidth rather than the width
			// argument.
			this.bottomBarTopBoxRight.X = GameSettings.ScreenWidth - 355;

			// SetUpParticleSystem resets SpawnRate to 10 first, so the multiply below does not
			// compound across layouts. For example, width 1920 gives 10 * 19.2 = 192.
			this.SetUpParticleSystem ();

			// Particles spawn in a box that starts halfway down the bar.
			Rect boundingRect = new Rect (0, height / 2, width, height);

			this.system.SpawnShape = CrusadersGame.GameScreen.VisualEffects.ParticleSystem.GetBoxSpawnShape(boundingRect, null);

			this.system.SpawnRate *= width / 100f;

			this.StartParticleSystem ();
		}

		public override void TabChanged(BottomBarTabs.BottomBarTab tab) {
			// All panels are hidden first, so a tab outside the three cases below leaves none
			// visible.
			foreach(BottomBarPanel panel in this.panels) {
				panel.Hide();
			}

			switch(tab) {
			case BottomBarTabs.BottomBarTab.Heros:
				this.consoleHeroPanel.Show(this.panelLayer);
				break;
			case BottomBarTabs.BottomBarTab.ConsoleAttack:
				// The attack panel is re-initialised every time its tab is shown.
				this.attackPanel.Init();
				this.attackPanel.Show(this.panelLayer);
				break;
			case BottomBarTabs.BottomBarTab.ConsoleDefault:
				this.defaultPanel.Show(this.panelLayer);
				break;
			default:
				break;
			}
		}

		public void ModeChanged (ScreenMode mode) {
			switch (mode) {
			case ScreenMode.Formation:
				this.bottomBarTopBoxLeft.Select ();
				this.bottomBarTopBoxRight.Deselect ();
				this.TabChanged (BottomBarTabs.BottomBarTab.Heros);
				break;
			case ScreenMode.Attack:
				this.bottomBarTopBoxLeft.Deselect ();
				this.bottomBarTopBoxRight.Select ();
				this.TabChanged (BottomBarTabs.BottomBarTab.ConsoleAttack);
				break;
			}
		}

		/// <summary>
		/// Switches to the hero tab only if it is not already showing, then hands the hero and the
		/// optional drag flag (null by default) to the panel.
		/// </summary>
		public void HeroSelected(Hero hero, Boolean? currentlyDragging = null) {
			if (!this.consoleHeroPanel.IsShown) {
				this.TabChanged (BottomBarTabs.BottomBarTab.Heros);
			}
			this.consoleHeroPanel.SetHero (hero, currentlyDragging);
		}

		public void UpdateDisplay (ActiveCampaignData acd) {
		}

		public void UpdateObjective(ActiveCampaignData acd) {
		}

		public void UpdateQuest(ActiveCampaignData acd, AreaLevel areaDef) {
		}

		public override void Update (float timeElapsed) {
			base.Update (timeElapsed);
			this.consoleHeroPanel.Update (timeElapsed);
		}

		void SetUpParticleSystem() {
			// Every property is assigned here on each Layout call, which restores the base spawn
			// rate before Layout scales it.
			this.system.SpawnRate = 10f;
			this.system.SetParticleGraphic ("circle_14");
			
			this.system.ScaleJitter = .1f;
			this.system.BaseScale = .2f;
			this.system.InitialVelocity = new Vector2 (0f, -45f);
			this.system.VelocityDamp = .003f;
			this.system.TimeToLive = 3.5f;
			this.system.AlphaJitter = .5f;
			this.system.AlphaLerp = new FloatLerpSet ();
			this.system.AlphaLerp.Add (0, 0f);
			this.system.AlphaLerp.Add (1, .1f);
			this.system.AlphaLerp.Add (0, 1f);
			
			this.system.TintLerp = new ColorLerpSet ();
			this.system.TintLerp.Add(Color.red);
			
			// Both inserts use the index just after consoleBackground. The particle layer
			// therefore ends up directly above the background, followed by the system.
			this.addChildAt(this.system, this.getChildIndex(this.consoleBackground) + 1);
			this.addChildAt (this.system.ParticleLayer, this.getChildIndex (this.consoleBackground) + 1);
			
			ParticleEffector effector = new ParticleEffector ();
			effector.ParticleUpdate = (float time, Particle p) => { p.Velocity.x += (float)Math.Sin (p.TimeAlive / p.Lifetime) * 5; };
		}

		void StartParticleSystem() {
			this.system.Activate ();
		}
	}
}
