/*
 * Gives the primary and secondary attack items of the hero info damage box the console font lists
 * and base height caps. On each layout, it scales those caps and the item size by the ratio of the
 * given height to the item's base height. It then centers both items vertically and places them
 * side by side with equal gutters. Layout always recomputes the caps from the base fields, so
 * repeated layouts do not compound the scaling.
 */
using CrusadersGame.Defs;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.HeroDialog {
	public class ConsoleHeroInfoDamageBox : HeroInfoDamageBox {
		/// <summary>
		/// Font names are ordered from largest to smallest size.
		/// </summary>
		public string[] attackFonts = new string[] {"Tiamat22", "Tiamat20", "Tiamat18", "Tiamat16", "Tiamat14"};
		public string[] descriptionFonts = new string[] {"Tiamat16", "Tiamat14", "Tiamat12", "Tiamat11", "Tiamat10", "Tiamat9"};
		public string[] statsFonts = new string[] {"Tiamat20", "Tiamat18", "Tiamat16", "Tiamat14", "Tiamat12", "Tiamat11", "Tiamat10", "Tiamat9"};
		public int baseMaxAttackHeight = 20;
		public int baseMaxStatsHeight = 48;
		public int baseMaxDescHeight = 60;

		public ConsoleHeroInfoDamageBox () : base() {
			this.primaryAttack.attackFonts = attackFonts;
			this.primaryAttack.descriptionFonts = descriptionFonts;
			this.primaryAttack.statsFonts = statsFonts;
			this.primaryAttack.maxAttackHeight = baseMaxAttackHeight;
			this.primaryAttack.maxStatsHeight = baseMaxStatsHeight;
			this.primaryAttack.maxDescHeight = baseMaxDescHeight;

			this.secondaryAttack.attackFonts = attackFonts;
			this.secondaryAttack.descriptionFonts = descriptionFonts;
			this.secondaryAttack.statsFonts = statsFonts;
			this.secondaryAttack.maxAttackHeight = baseMaxAttackHeight;
			this.secondaryAttack.maxStatsHeight = baseMaxStatsHeight;
			this.secondaryAttack.maxDescHeight = baseMaxDescHeight;
		}

		public override void Layout (int width, int height) {
			// A width or height of -1 skips layout entirely, so the items keep whatever caps and
			// positions they had before.
			if (width == -1 ||  height == -1) {
				return;
			}
			// For example, a height of twice ItemHeight gives a ratio of 2, so the caps become 40,
			// 96 and 120.
			float deformationRatio = (float)height / (float)HeroInfoDamageBoxItem.ItemHeight;
			this.primaryAttack.maxAttackHeight = (int)(deformationRatio * baseMaxAttackHeight);
			this.primaryAttack.maxStatsHeight = (int)(deformationRatio * baseMaxStatsHeight);
			this.primaryAttack.maxDescHeight = (int)(deformationRatio * baseMaxDescHeight);

			this.secondaryAttack.maxAttackHeight = (int)(deformationRatio * baseMaxAttackHeight);
			this.secondaryAttack.maxStatsHeight = (int)(deformationRatio * baseMaxStatsHeight);
			this.secondaryAttack.maxDescHeight = (int)(deformationRatio * baseMaxDescHeight);

			this.primaryAttack.Layout((int)(deformationRatio * HeroInfoDamageBoxItem.ItemWidth), (int)(deformationRatio * HeroInfoDamageBoxItem.ItemHeight));
			this.secondaryAttack.Layout((int)(deformationRatio * HeroInfoDamageBoxItem.ItemWidth), (int)(deformationRatio * HeroInfoDamageBoxItem.ItemHeight));
			// Centers each scaled item vertically within the given height.
			this.primaryAttack.Y = (height - (deformationRatio * HeroInfoDamageBoxItem.ItemHeight)) / 2;
			this.secondaryAttack.Y = (height - (deformationRatio * HeroInfoDamageBoxItem.ItemHeight)) / 2;

			// The gutter splits the leftover width three ways: left edge, between the items, and
			// right edge. For example, width 1000 with a scaled item width of 300 gives (1000 -
			// 600) / 3 ≈ 133.3, placing the items at about 133.3 and 566.7.
			var x_gutter = (width - (deformationRatio * HeroInfoDamageBoxItem.ItemWidth * 2f)) / 3f;
			this.primaryAttack.X = x_gutter;
			this.secondaryAttack.X = this.primaryAttack.X + (deformationRatio * HeroInfoDamageBoxItem.ItemWidth) + x_gutter;

		}
	}
}
