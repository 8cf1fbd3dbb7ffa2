/*
 * Shows one hero's incoming formation abilities in a row of six boxes. The first five effects each
 * fill a box, and a "+ n" label centered over the last box counts the rest. Init moves the add and
 * remove subscriptions from the previous hero to the new one, clears the local list, and replays
 * the new hero's current sources through AddEffect. Each add or remove rebuilds every box from the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Effects;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar {
	public class ConsoleHeroEffectDisplay : Drawable {
		const int numberBoxes = 6;
		const int maxEffects = 5;
		/// <summary>
		/// The array length of 6 matches numberBoxes, which the constructor loop fills.
		/// </summary>
		protected ConsoleHeroEffectDisplayItem[] heroEffectsDisplayItems = new ConsoleHeroEffectDisplayItem[6];
		DropShadowText plusEffects = new DropShadowText();

		CrusadersGameController controller;
		Hero hero;
		List<Effect> heroEffects = new List<Effect>();

		const int itemWidth = 44;
		const int itemHeight = 44;

		public ConsoleHeroEffectDisplay() {
			for (int i = 0; i < numberBoxes; i++) {
				this.heroEffectsDisplayItems [i] = new ConsoleHeroEffectDisplayItem ();
				this.addChild (this.heroEffectsDisplayItems [i]);
			}
			this.addChild (this.plusEffects);
		}

		public void Init(CrusadersGameController controller, Hero hero) {
			this.controller = controller;
			if (this.hero != null) {
				// Detaches from the old hero so its changes no longer reach this display.
				this.hero.IncomingFormationAbilities.OnSourceAdded -= this.AddEffect;
				this.hero.IncomingFormationAbilities.OnSourceRemoved -= this.RemoveEffect;
			}
			this.hero = hero;
			//clear the old effects
			foreach (Effect eff in this.heroEffects.ToList()) {
				this.RemoveEffect (eff);
			}

			if (hero != null) {
				//set up the new effects
				this.hero.IncomingFormationAbilities.OnSourceAdded -= this.AddEffect;
				this.hero.IncomingFormationAbilities.OnSourceRemoved -= this.RemoveEffect;
				this.hero.IncomingFormationAbilities.OnSourceAdded += this.AddEffect;
				this.hero.IncomingFormationAbilities.OnSourceRemoved += this.RemoveEffect;
				foreach (Effect eff in this.hero.IncomingFormationAbilities.Sources) {
					this.AddEffect (eff);
				}
			}
		}

		void AddEffect(Effect effect) {
			this.heroEffects.Add (effect);
			this.setDisplayEffects ();
		}

		void RemoveEffect(Effect effect) {
			this.heroEffects.Remove (effect);
			this.setDisplayEffects ();
		}

		void setDisplayEffects() {
			int i = 0;
			for(i = 0; i < this.heroEffectsDisplayItems.Count(); i++) {
				// Every box is emptied first, so boxes beyond the current effect count show
				// nothing.
				this.heroEffectsDisplayItems[i].Init(null);
			}
			i = 0;
			foreach(Effect eff in this.heroEffects.ToList()) {
				this.heroEffectsDisplayItems[i].Init(eff);
				i++;
				// Stops after five effects, so the sixth box never holds an effect. For example, 8
				// effects fill boxes 0 to 4 and show "+ 3"; 3 effects give "+ 0" with alpha 0.
				if (i >= maxEffects)
					break;
			}

			plusEffects.SetText("+ " + Math.Max(0, this.heroEffects.Count - maxEffects).ToString(), "Tiamat26", "left");
			var lastEffect = this.heroEffectsDisplayItems.Last ();
			// Uses the last box's current position, so it relies on Layout having placed the
			// boxes.
			plusEffects.X = lastEffect.X + (lastEffect.Width - plusEffects.TextWidth) / 2;
			plusEffects.Y = lastEffect.Y + (lastEffect.Height - plusEffects.TextHeight) / 2;

			if (this.heroEffects.Count - maxEffects > 0) {
				plusEffects.Alpha = 1;
			} else {
				plusEffects.Alpha = 0;
			}
		}

		public void Layout(float width, float height) {
			// For example, height 88 and width 600 give a deformation of 2 and an item width of
			// 88. The gutter is then (600 - 528) / 5 = 14.4.
			float deformation = height / itemHeight;
			int count = this.heroEffectsDisplayItems.Count ();

			int tmpItemWidth = (int)(itemWidth * deformation);
			float gutterWidth = 0;
			if (count > 1) {
				gutterWidth = (width - (tmpItemWidth * count)) / (count - 1);
			}

			float x = 0;
			for (int i = 0; i < this.heroEffectsDisplayItems.Count (); i++) {
				this.heroEffectsDisplayItems [i].Layout (tmpItemWidth, deformation * itemHeight, deformation);
				this.heroEffectsDisplayItems [i].X = x;
				x += tmpItemWidth+ gutterWidth;
			}
		}
	}
}
