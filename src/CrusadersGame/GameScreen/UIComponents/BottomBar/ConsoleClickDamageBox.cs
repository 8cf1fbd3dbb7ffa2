/*
 * Console version of the click damage box. It removes the base's background, level-up button and
 * upgrade bar, and re-runs Init with the current gold whenever the click level changes. It lays
 * out a square icon and three text lines, all scaled from a base height of 292.
 */
using System;
using UnityGameEngine.Display;

using UnityEngine;
using CrusadersGame.Dialogs.HeroDialog;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar {
	public class ConsoleClickDamageBox : ClickDamageBox {
		/// <summary>
		/// Ensures the ClickLevelChanged handler is added only once, however many times Init runs.
		/// </summary>
		bool eventsInited = false;
		string[] textFonts = new string[] {"Tiamat36", "Tiamat26", "Tiamat20", "Tiamat18", "Tiamat16", "Tiamat16", "Tiamat14", "Tiamat12", "Tiamat11", "Tiamat10", "Tiamat9"};

		public int BaseWidth = 652;
		public int BaseHeight = 292;

		public ConsoleClickDamageBox(CrusadersGameController controller) : base(controller) {
			this.removeChild (this.background);
			this.removeChild (this.levelUpButtonDisplay);
			this.removeChild (this.upgradeBarBG);
			this.removeChild (this.levelUpgradeBar);
		}

		public override void Init (ActiveCampaignData activeCampaignData, Double gold) {
			base.Init(activeCampaignData, gold);
			if (!this.eventsInited) {
				activeCampaignData.EventDispatcher.ClickLevelChanged += new ActiveCampaignEventDispatcher.EventHandler<int>(this.ClickLevelChangedEvent);
				this.eventsInited = true;
			}
		}

		void ClickLevelChangedEvent (ActiveCampaignData activeCampaignData, int level) {
			// Re-running Init with the campaign's current gold refreshes the box after a level
			// change.
			this.Init (activeCampaignData, activeCampaignData.Gold);
		}

		public override void Layout (int width, int height) {
			this.layoutWidth = width;
			this.layoutHeight = height;

			// For example, height 146 gives a deformation of 0.5. That makes a 146 square icon and
			// a 180 by 90 text container, with title size 45 and line sizes 22, since the integer
			// division happens before the float cast.
			float deformation = (float)height / (float)this.BaseHeight;
			int itemWidth = (int)(292 * deformation);
			int itemHeight = (int)(292 * deformation);
			iconGraphic.SetSize (itemHeight, itemWidth, 4f, false);
			// The icon is bottom-aligned within the given height.
			iconGraphic.Y = height - iconGraphic.Height;

			int containerWidth = (int)(360 * deformation);
			int containerHeight = (int)(180 * deformation);

			titleText.TextAreaWidth = containerWidth;
			titleText.SetText ("Spell Damage", (float)(containerHeight / 2), textFonts, "center");
			titleText.X = iconGraphic.Width + 20 * deformation;
			titleText.Y = (height - containerHeight) / 2;

			lvlText.TextAreaWidth = containerWidth;
			// Re-sets the existing level text so it picks up the new size and width.
			lvlText.SetText (lvlText.GetText(), (float)(containerHeight / 4), textFonts, "center");
			lvlText.X = titleText.X;
			lvlText.Y = titleText.Y + titleText.TextHeight + 2 * deformation;

			dmgText.TextAreaWidth = containerWidth;
			dmgText.SetText (dmgText.GetText(), (float)(containerHeight / 4), textFonts, "center");
			dmgText.X = lvlText.X;
			dmgText.Y = lvlText.Y + lvlText.TextHeight;
			dmgText.SetTint (new Color32 (255, 200, 0, 255));
		}
	}
}
