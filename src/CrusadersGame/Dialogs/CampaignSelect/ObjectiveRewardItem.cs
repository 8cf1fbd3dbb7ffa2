/*
 * One entry in a campaign reward preview. It shows a tinted glow, an icon limited to 60x60, a
 * caption, and a disclaimer line. One Init overload shows the campaign's reset currency with an
 * unknown "???" amount. The other picks the graphic, caption and glow tint from the reward type:
 * chest, crusader or red rubies. Both then place the caption under or to the right of the icon and
 * centre the glow over it. Width and Height report the combined box of the icon and the caption.
 */
using System;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.GameUtils; 
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs.CampaignSelect
{
	public class ObjectiveRewardItem : Drawable
	{
		private Drawable iconGlow = new Drawable("AdventureRewardIconGlow");
		private UniformScaledGraphic icon = new UniformScaledGraphic(60, 60, 1);
		private Drawable rewardText = new Drawable();
		private Drawable rewardDisclaimer = new Drawable();

		public ObjectiveRewardItem()
		{
			addChild(iconGlow);
			addChild(icon);
			addChild(rewardText);
			addChild(rewardDisclaimer);
		}

		public float Height
		{
			get { return GetHeight(); }
		}

		public float Width
		{
			get { return GetWidth(); }
		}

		// used for reward previews when you click into a campaign select in normal mode
		public void Init(CampaignDef def, bool rewardAmountOnRight = false) 
		{
			// This overload drops the disclaimer; the other overload adds it back, so a reused
			// item follows whichever Init ran last.
			removeChild(rewardDisclaimer);
			icon.SetGraphicByID(def.ResetCurrency.GraphicID, 1);
			icon.Contents.SetSequence(0, 0);
			icon.ContentsUpdated();
			iconGlow.Tint = UIConstants.GlowTints.DivineFavor;
			rewardText.SetText("x" + "???", "Tiamat20");
			rewardText.TextAreaHeight = 40;
			rewardText.TextAreaWidth = 110;
			
			SetRewardTextPosition(rewardAmountOnRight);
			SetRewardGlowPosition();
		}

		// used for reward previews when you click into a campaign select in modified mode
		public void Init(AdventureRewardData rewardData, bool rewardAmountOnRight = false) 
		{
			addChild(rewardText);
			addChild(rewardDisclaimer);
			rewardText.TextAreaHeight = 40;
			rewardText.TextAreaWidth = 110;
			// Resets the icon to its first sequence. Of the reward types, only the crusader case
			// switches it to sequence 1.
			icon.Contents.SetSequence(0, 0);
			icon.ContentsUpdated();
			switch(rewardData.Type) 
			{
				case AdventureRewardData.RewardType.Chest:
					rewardText.SetText("x" + rewardData.Amount, "Tiamat20");
					// A preview graphic wins over the first chest's art, and it leaves the glow
					// tint as it was. The gold tint is applied only on the chest-definition path.
					// With neither, the icon and the tint keep their previous values.
					if (rewardData.PreviewGraphicID != null) 
					{
						icon.SetGraphicByID(rewardData.PreviewGraphicID.Value, 1);
					} 
					else if (rewardData.ChestIDs.Count > 0) 
					{
						ChestTypeDef chestDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(rewardData.ChestIDs[0]);
						icon.SetGraphicByID(chestDef.GraphicID, 1);
						iconGlow.Tint = UIConstants.GlowTints.Gold;
					}
					break;
				case AdventureRewardData.RewardType.Crusader:
					HeroDef heroDef = CrusadersGameDataSet.Instance.GetHeroDefByID(rewardData.CrusaderID);
					rewardText.SetText(heroDef.Name, "Tiamat16");
					icon.SetGraphicByID(heroDef.Graphic, 1);
					icon.Contents.SetSequence(1, 0);
					icon.ContentsUpdated();
					iconGlow.Tint = UIConstants.GlowTints.GoldChest;
					break;
				case AdventureRewardData.RewardType.RedRubies:
					icon.SetGraphicByName("GemIcon", 1);
					iconGlow.Tint = UIConstants.GlowTints.Gem;
					rewardText.SetText("x" + rewardData.Amount, "Tiamat20");
					break;				
			}
			SetRewardTextPosition(rewardAmountOnRight);
			rewardDisclaimer.X = 0;
			// The disclaimer starts at the item's left edge, directly under the caption.
			rewardDisclaimer.Y = rewardText.Y + rewardText.TextHeight;
			SetRewardGlowPosition();
		}

		private void SetRewardGlowPosition()
		{
			// Centres the glow horizontally over the icon and raises it 5 px above the item's top.
			// For example, icon X 0, icon width 60 and glow width 80 give X = -10.
			iconGlow.X = icon.X + (icon.Width - iconGlow.Width) / 2;
			iconGlow.Y = -5;
		}

		/**
		 * true if we want the reward text to the right of the icon, otherwise it will go under it
		 */ 
		private void SetRewardTextPosition(bool onRight)
		{
			if (onRight == false) 
			{
				// Under the icon, the caption is centred on the icon's maximum width and then
				// nudged 6 px right. For example, a text width of 30 gives X = (60 - 30) / 2 + 6 =
				// 21.
				rewardText.X =  icon.X + (icon.MaxWidth - rewardText.TextWidth) / 2 + 6;
				rewardText.Y = icon.Y + icon.MaxHeight;
			}
			else 
			{
				// To the right, the caption starts 10 px past the icon box (X = 70 for a 60 px
				// icon at 0) and is centred vertically against it.
				rewardText.X = icon.X + icon.MaxWidth + 10;
				rewardText.Y = icon.Y + (icon.MaxHeight - rewardText.TextHeight) / 2;
			}
		}

		public int GetWidth()
		{
			// The caption's far edge sets the width once it reaches past the icon. For example, a
			// caption at X 70 that is 40 wide gives 110 rather than 60. The cast truncates.
			return (int)Math.Max(icon.MaxWidth, rewardText.X + rewardText.TextWidth);
		}

		public int GetHeight()
		{
			return (int)Math.Max(icon.MaxHeight, rewardText.TextHeight + rewardText.Y);
		}
		
	}
}
