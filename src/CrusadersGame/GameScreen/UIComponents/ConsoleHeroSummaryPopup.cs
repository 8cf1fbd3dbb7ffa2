/*
 * Builds a hero summary panel: a two-part bordered background, a centered name line and a
 * gender/race/class line, equipment and effect rows, a next-upgrade box beside a damage box, and a
 * row of upgrade tips. Init fills every child from a hero and rebuilds the tips. Layout then
 * places everything top to bottom for a given width and height. Layout reads text heights, child
 * sizes and the active tip list, so it gives correct results only after Init. Tips come from a
 * pool and are handed back before each rebuild, so repeated Init calls reuse tip objects.
 */
using System.Collections.Generic;

using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

using CrusadersGame.Defs;
using CrusadersGame.GameScreen.UIComponents.BottomBar;

namespace CrusadersGame.GameScreen.UIComponents
{
	public class ConsoleHeroSummaryPopup : Drawable
	{
		public static readonly int BaseWidth  = 600;
		public static readonly int BaseHeight = 500;

		private Hero hero;

		private Drawable backgroundTop    = new Drawable("ThickBorderBlueTop");
		private Drawable backgroundBottom = new Drawable("ThickBorderBlue_Bottom");

		private Drawable nameText  = new Drawable();
		private Drawable classText = new Drawable();

		private ConsoleHeroEquipmentDisplay equipmentDisplay = new ConsoleHeroEquipmentDisplay();
		private ConsoleHeroEffectDisplay effectDisplay 	  = new ConsoleHeroEffectDisplay();

		private ConsoleHeroNextUpgradeItem levelUpItem = new ConsoleHeroNextUpgradeItem();
		private ConsoleHeroInfoDamageBoxItem attackItem = new ConsoleHeroInfoDamageBoxItem();

		private ObjectPool<UpgradeTip> tips = new ObjectPool<UpgradeTip>();
		private List<UpgradeTip> activeTips = new List<UpgradeTip>();

		public ConsoleHeroSummaryPopup() : base()
		{
			// The top border gets its own stretch region, while the bottom border uses the default
			// one.
			backgroundTop.NineRect = new UnityEngine.Rect(0.4f, 0.5f, 0.6f, 0.55f);

			backgroundBottom.NineRect = Drawable.DefaultNineRect;

			addChild(backgroundTop);
			addChild(backgroundBottom);

			addChild(nameText);
			addChild(classText);

			addChild(levelUpItem);	
			addChild(attackItem);

			addChild(equipmentDisplay);
			addChild(effectDisplay);
		}

		/// <summary>
		/// The hero is stored before the checks. A null or escort hero returns early, leaving text,
		/// child displays and tips as the previous Init left them.
		/// </summary>
		public void Init(CrusadersGameController controller, Hero hero)
		{
			this.hero = hero;
			
			if(hero == null)
				return;
	
			if(hero.IsEscort)
				return;

			nameText.SetText(hero.Def.Name, "Tiamat26", "center");
			classText.SetText(hero.Def.CharacterDetails.Gender + " " + hero.Def.CharacterDetails.Race + " " + hero.Def.CharacterDetails.Class, "Tiamat22", "center");

			equipmentDisplay.Init(controller, hero);
			effectDisplay.Init(controller, hero);
			levelUpItem.Init(controller, hero);
			attackItem.Init(controller.ActiveCampaignData, hero);

			SetUpTips();
		}

		/// <summary>
		/// Turns the hero's UpgradesWithTips into tips by merging runs of adjacent entries with the
		/// same RequiredLevel into one tip. Example: levels 10, 10, 25 give two tips: the first
		/// covers both level-10 upgrades, with combine true unless a purchased requirement picks
		/// one of them, and the second holds the level-25 upgrade alone. Equal levels that are not
		/// adjacent stay separate tips.
		/// </summary>
		private void SetUpTips()
		{
			List<UpgradeDef> upgradesWithTips = hero.UpgradesWithTips;
			
			// Every tip from the last build goes back to the pool and is detached before new ones
			// are taken.
			activeTips.ForEach(tip => { tips.ReturnObject(tip); tip.RemoveFromParent(); });
			activeTips.Clear();
			
			bool combine = false;
			bool prioritizePurchased = false;
			UpgradeDef upgrade = null;
			
			for(int i = 0; i < upgradesWithTips.Count; i++)
			{
				combine = false;
				prioritizePurchased = false;
				upgrade = upgradesWithTips[i];
				
				// Keeps i + 1 in range. The i++ below moves through the run, so the for loop's own
				// increment then steps past the run's last entry.
				while(i < upgradesWithTips.Count - 1)
				{
					if(upgradesWithTips[i].RequiredLevel != upgradesWithTips[i+1].RequiredLevel)
						break;
					
					combine = true;
					
					//two upgrades of the same hero level
					if(upgrade.RequiredUpgradeID != 0)
					{
						prioritizePurchased = true;
						
						if(hero.IsUpgradePurchased(upgradesWithTips[i].RequiredUpgradeID))
						{
							combine = false;
							upgrade = upgradesWithTips[i];
						}
						if(hero.IsUpgradePurchased(upgradesWithTips[i+1].RequiredUpgradeID))
						{
							combine = false;
							upgrade = upgradesWithTips[i+1];
						}
					}
					
					// An upgrade already bought wins over the requirement-based choice. When both
					// in a pair are bought, the second one wins.
					if(upgradesWithTips[i].IsPurchased)
						upgrade = upgradesWithTips[i];
					
					if(upgradesWithTips[i+1].IsPurchased)
						upgrade = upgradesWithTips[i+1];
					
					// In runs of three or more, the next pair sets combine back to true even if
					// this pair cleared it.
					i++;
				}
				
				UpgradeTip newTip = tips.GetNextObject();
				activeTips.Add(newTip);
				
				newTip.Init(upgrade, combine, prioritizePurchased);
				addChild(newTip);
			}
		}

		/// <summary>
		/// Stacks rows from a fixed 75-pixel header band and 10-pixel gaps. Example at width 600:
		/// the equipment and effect rows are 440 wide at x 80. Each column box is (600 - 30) / 2 =
		/// 285 wide, with the upgrade box at x 10 and the damage box at x 600 - 295 = 305.
		/// </summary>
		public void Layout(int width, int height)
		{
			int padding = 75;

			int rowSpacing = 10;
			int columnSpacing = 10;

			backgroundTop.Width = width;
			backgroundTop.Height = padding;

			backgroundBottom.Y = backgroundTop.Height;
			backgroundBottom.Width = width;
			backgroundBottom.Height = height - backgroundTop.Height;

			int offset = rowSpacing;

			nameText.TextAreaWidth = width;
			// The text is re-applied after its area width changes, and the next row's Y is
			// computed from the TextHeight read after that.
			nameText.ReSetText();
			nameText.Y = offset;

			classText.TextAreaWidth = width;
			classText.ReSetText();
			classText.Y = nameText.Y + nameText.TextHeight;

			// Sixteen gaps narrower and offset by eight gaps, so the row has equal 80-pixel
			// margins on both sides.
			equipmentDisplay.Layout(width - 16 * rowSpacing, 64f);
			equipmentDisplay.X = 8 * rowSpacing;
			equipmentDisplay.Y = classText.Y + classText.TextHeight + 2 * rowSpacing;

			effectDisplay.Layout(width - 16 * rowSpacing, 64f);
			effectDisplay.X = 8 * rowSpacing;
			effectDisplay.Y = equipmentDisplay.Y + equipmentDisplay.Height + rowSpacing;

			// Three gaps (left, middle, right) are taken from the width and the rest is split
			// between two equal columns.
			levelUpItem.Layout((int)((width - 3f * columnSpacing) / 2f), 120);
			levelUpItem.X = columnSpacing;
			levelUpItem.Y = effectDisplay.Y + effectDisplay.Height + rowSpacing;

			attackItem.Layout((int)((width - 3f * columnSpacing) / 2f), 120);
			attackItem.X = width - (attackItem.Width + columnSpacing);
			attackItem.Y = levelUpItem.Y;

			int upgradeTipX = rowSpacing;
			// Tips start one gap below the two-column row. Using levelUpItem alone works because
			// attackItem shares its Y.
			int upgradeTipY = (int)(levelUpItem.Y + levelUpItem.Height + rowSpacing);

			// Tips go in a single row at the same Y, each placed one column gap after the previous
			// tip's width.
			for(int i = 0; i < activeTips.Count; i++)
			{
				activeTips[i].X = upgradeTipX;
				activeTips[i].Y = upgradeTipY;
				activeTips[i].Layout((int)((width - 3f * columnSpacing) / 2f), -1);

				upgradeTipX += (int)activeTips[i].Width + columnSpacing;
			}
		}
	}
}
