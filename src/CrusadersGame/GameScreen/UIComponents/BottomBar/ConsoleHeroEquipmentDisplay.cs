/*
 * Replaces each base equipment item with a console item in the same array slot, then lays the
 * items out in a row scaled from a 38 by 38 base.
 */
using System;
using System.Linq;
using CrusadersGame.Effects;
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar {
	public class ConsoleHeroEquipmentDisplay : HeroEquipmentCompactDisplay {
		const int itemWidth = 38;
		const int itemHeight = 38;

		public ConsoleHeroEquipmentDisplay() : base() {
			for (int i = 0; i < this.heroEquipment.Count (); i++) {
				// The old item is detached before its slot is overwritten, so only console items
				// remain as children.
				this.removeChild (this.heroEquipment [i]);
				this.heroEquipment [i] = new ConsoleHeroEquipmentDisplayItem ();
				this.addChild (this.heroEquipment [i]);
			}
		}

		public void Layout(float width, float height) {
			// For example, height 76 gives a scale of 2 and an item width of 76. The leftover
			// width is then split evenly between the items, with none after the last.
			float deformation = height / itemHeight;
			int count = this.heroEquipment.Count ();

			int tmpItemWidth = (int)(itemWidth * deformation);
			float gutterWidth = 0;
			if (count > 1) {
				gutterWidth = (width - (tmpItemWidth * count)) / (count - 1);
			}

			float x = 0;
			for (int i = 0; i < count; i++) {
				this.heroEquipment [i].Layout (tmpItemWidth, deformation * itemHeight, deformation);
				this.heroEquipment [i].X = x;
				x += tmpItemWidth + gutterWidth;
			}
		}
	}
}
