/*
 * One circular marker on the console area bar. Init detaches every state graphic and re-adds only
 * those for the level's state: green if reached and not current, yellow if current, red with a
 * lock otherwise, plus an unlock icon when glowing and a skull on the last marker of a block.
 * Layout picks the number font and centres the inner quest markers and the number text.
 */
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.UIComponents.TopBar.CampaignProgress
{
	public class ConsoleAreaLevelBarMarker : Drawable
	{
		protected Drawable selectedBox = new Drawable("MainScreen_AreaCircle_Yellow");
		protected Drawable lockedBox = new Drawable("MainScreen_AreaCircle_Red");
		protected Drawable greenBox = new Drawable("MainScreen_AreaCircle_Green");
		protected Drawable questCompleteBox = new Drawable("MainScreen_AreaMarker_Green");
		protected Drawable currentQuestBox = new Drawable("MainScreen_AreaMarker_Yellow");
		protected Drawable lockIcon = new Drawable("MainScreen_Icon_AreaLocked");
		protected Drawable unlockIcon = new Drawable("MainScreen_Icon_AreaUnlocked");
		protected Drawable skull = new Drawable("MainScreen_Icon_AreaBoss");
		protected Drawable levelNumberText = new Drawable();
		private string numberFont = "Tiamat18";
		private float baseWidth;
		public bool CurrentlySelected = false;
		
		public ConsoleAreaLevelBarMarker()
		:base()
		{
			this.SetGameObjectName("ConsoleAreaLevelBarCircle");
			this.baseWidth = this.selectedBox.Width;
			// Quest markers are children of their circles, so they appear and vanish with them.
			this.selectedBox.addChild(this.currentQuestBox);
			this.greenBox.addChild(this.questCompleteBox);
		}

		public void Layout(int width, int height)
		{
			// Widths under 26 use the smaller font; the choice takes effect at the next Init,
			// where the text is set.
			this.numberFont = width < 26 ? "Tiamat18" : "Tiamat20";

			this.currentQuestBox.Y = -((this.selectedBox.Height / 2f) - this.currentQuestBox.Height / 2f);
			this.questCompleteBox.Y = -((this.greenBox.Height / 2f) - this.questCompleteBox.Height / 2f);
			this.levelNumberText.X = -this.levelNumberText.TextWidth / 2f;
			this.levelNumberText.Y = -this.levelNumberText.TextHeight / 2f;
		}

		public void Init(int levelNumber, bool available, bool currentLevel, bool showSkull, bool completed, bool glow = false)
		{
			this.removeChild(this.lockIcon);
			this.removeChild(this.unlockIcon);
			this.removeChild(this.skull);
			this.removeChild(this.greenBox);
			this.removeChild(this.selectedBox);
			this.removeChild(this.lockedBox);
			this.removeChild(this.levelNumberText);

			this.CurrentlySelected = currentLevel;

			// The check mark inside the green circle shows only for levels below the highest
			// reached.
			if(completed)
			{
				this.greenBox.addChild(this.questCompleteBox);
            }
			else
			{
				this.greenBox.removeChild(this.questCompleteBox);
			}
			
			// Reached-and-not-current takes the green circle; the current level gets yellow
			// whether reached or not.
			if (available && !currentLevel)
			{
				this.addChild(this.greenBox);
				this.levelNumberText.SetTint(new Color32((byte)100, (byte)255, (byte)0, (byte)255));
			}
			else if (currentLevel)
			{
				this.addChild(this.selectedBox);
				this.levelNumberText.SetTint(new Color32((byte)242, (byte)228, (byte)0, (byte)255));
			}
			else
			{
				this.addChild(this.lockedBox);
				// A locked boss marker shows the skull rather than the lock.
				if (!showSkull)
				{
					this.addChild(this.lockIcon);
				}

				this.levelNumberText.SetTint(new Color32((byte)242, (byte)0, (byte)0, (byte)255));
			}

			// A glowing marker gets the unlock icon unless it is the skull marker; its number is
			// hidden further down.
			if (glow)
			{
				if (!showSkull)
				{
					this.addChild(this.unlockIcon);
				}
			}

			this.levelNumberText.SetText("" + levelNumber, this.numberFont, "left");

			if(showSkull)
			{
				this.addChild(this.skull);
			}
			else
			{
				// The number shows only on reached, non-glowing, non-skull markers.
				if (available && !glow)
				{
					this.addChild(this.levelNumberText);
				}

				// Centred on the marker origin using the text's measured size.
				this.levelNumberText.X = -this.levelNumberText.TextWidth / 2f;
				this.levelNumberText.Y = -this.levelNumberText.TextHeight / 2f;
			}
		}
	}
}
