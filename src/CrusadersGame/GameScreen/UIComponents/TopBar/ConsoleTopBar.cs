/*
 * Console top bar: it detaches the base DPS box, objective progress box and minimize button and
 * uses a console DPS box instead. After the base layout it pins the DPS box to the left and the
 * buff bar and notifications to the right, all at the base layout's vertical offset.
 */
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameScreen.UIComponents.TopBar;
using CrusadersGame.GameScreen.UIComponents.TopBar.DPSBox;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	public class ConsoleTopBar : TopBar
	{
		public ConsoleTopBar(CrusadersGameController gameController) : base(gameController)
		{
			this.removeChild(this.dpsMenuBox);
			this.removeChild(this.objectiveProgressBox);
			this.removeChild(this.minimizeButton);

			this.dpsMenuBox = new ConsoleDPSMenuBox(gameController);
			// Initial layout at full size; Layout lays it out again at the scaled size.
			this.dpsMenuBox.Layout(520, 168);
			this.addChild(this.dpsMenuBox);
		}

		public override void Layout(int width, int height, float scale = 1)
		{
			base.Layout(width, height, scale);

			this.dpsMenuBox.X = 0;
			this.dpsMenuBox.Y = this.currentYoffset;
			this.dpsMenuBox.Layout((int)(480 * scale), (int)(168 * scale));

			// The next-area arrow sits just below the DPS box's 168 base height, scaled.
			this.nextAreaArrow.Y = this.dpsMenuBox.Y + (168 * scale);

			// For example width 1920 at scale 1 puts the buff bar at X 1400.
			this.activeBuffBar.X = width - 520 * scale;
			this.activeBuffBar.Y = this.currentYoffset;
			this.notificationDisplay.X = width - 10;
			this.notificationDisplay.Y =  this.currentYoffset;
		}
	}
}
