/*
 * Console variant of the area level bar: it detaches the base class's arrows, buttons and
 * background, swaps each area marker for a console marker, and adds a green progress bar plus the
 * change-area indicator. Init hooks the indicator and sets five markers for the block of five
 * levels holding the current area, filling the bar by how many are reached. Layout lays children
 * out at a base width of 562 and scales them to the given width, and Update only forwards to the
 * indicator.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.UIComponents.TopBar.Alpha;
using CrusadersGame.GameScreen.UIComponents.TopBar.CampaignProgress;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.TopBar.CampaignProgress
{
	public class ConsoleAreaLevelBar : CrusadersGame.GameScreen.UIComponents.TopBar.ObjectiveProgress.AreaLevelBar
	{
		private ConsoleChangeAreaIndicator changeIndicator;
		private ConsoleProgressBar areaProgressBar = new ConsoleProgressBar("MainScreen_AreaBG", "MainScreen_ProgressBar_Green", "MainScreen_AreaBorder");
		protected List<ConsoleAreaLevelBarMarker> consoleAreaLevelIcons = new List<ConsoleAreaLevelBarMarker>();

		private int baseWidth = 562;
		private int baseHeight = 124;

		public ConsoleAreaLevelBar(CrusadersGameController controller) : base(controller)
		{
			// Base children are detached from display but their fields stay set.
			this.removeChild(this.background);
			this.removeChild(this.barFill);
			this.removeChild(this.leftButton);
			this.removeChild(this.leftArrow);
			this.removeChild(this.rightButton);
			this.removeChild(this.rightArrow);
			this.removeChild(this.autoProgressHolder);
			this.removeChild(this.autoProgressButton);
			this.removeChild(this.autoProgressIcon);
			this.addChild(this.areaProgressBar);

			// One console marker per base marker, in the same order; Init indexes markers 0 to 4,
			// so at least five must exist.
			for(int i = 0; i < this.areaLevelIcons.Count; i++)
			{
				ConsoleAreaLevelBarMarker icon = new ConsoleAreaLevelBarMarker();
				this.removeChild(this.areaLevelIcons[i]);
				this.consoleAreaLevelIcons.Add(icon);
				this.addChild(this.consoleAreaLevelIcons[i]);
			}

			this.changeIndicator = new ConsoleChangeAreaIndicator(controller);
			this.addChild(this.changeIndicator);
		}

		public override void Init(AreaLevel currentArea, int highestAvailableAreaLevel, int overrideFirstMapNode = -1)
		{
			// Hooks area events on the current campaign data; repeated calls do not stack because
			// the indicator unsubscribes first.
			this.changeIndicator.Init();

			this.currentArea = currentArea;
			// Rounds down to the first level of a block of five; e.g. level 7 gives (6 / 5) * 5 +
			// 1 = 6, so markers show levels 6 to 10.
			this.firstMapNodeLevel = ((currentArea.Level - 1) / 5) * 5 + 1;
			this.currentLevel = currentArea.Level;
			this.highestAvailableLevel = highestAvailableAreaLevel;
			if (overrideFirstMapNode != -1)
			{
				this.firstMapNodeLevel = overrideFirstMapNode;
			}

			int numComplete = 0;
			for (int i = 0; i < 5; i++)
			{
				int nodeLevel = this.firstMapNodeLevel + i;
				numComplete += nodeLevel <= highestAvailableAreaLevel ? 1 : 0;
				// Glow marks the highest reached level when the player is not on it.
				bool glow = nodeLevel == highestAvailableAreaLevel && nodeLevel != currentArea.Level; ;
				bool completed = nodeLevel < highestAvailableAreaLevel;
				// The fifth marker shows a skull instead of a number.
				this.consoleAreaLevelIcons[i].Init(nodeLevel, nodeLevel <= highestAvailableAreaLevel, nodeLevel == currentArea.Level, i == 4, completed, glow);
			}

			// A partly reached block fills by count over markers plus one, matching the width / 6
			// marker spacing; e.g. 3 reached gives 0.5. A block fully reached or with none reached
			// shows a full bar.
			if (numComplete < 5 && numComplete != 0)
			{
				this.areaProgressBar.UpdateBar((double)numComplete / (this.consoleAreaLevelIcons.Count + 1), false);
			}
			else
			{
				this.areaProgressBar.UpdateBar(1, false);
			}
		}

		public override void Layout(int width, int height)
		{
			// For example width 450 gives a scale of about 0.8.
			float scale = (float)width / (float)this.baseWidth;

			// Area Change Bar
			int ChangeAreaHeight = 34;
			this.changeIndicator.Layout(this.baseWidth, ChangeAreaHeight);
			this.changeIndicator.ScaleX = this.changeIndicator.ScaleY = scale;
			this.changeIndicator.Y = height - this.changeIndicator.Height;

			// Progress Bar
			int circleSize = (int)(55f * scale);
			int progressBarHeight = 36;
			this.areaProgressBar.Layout(this.baseWidth, progressBarHeight);
			this.areaProgressBar.ScaleX = this.areaProgressBar.ScaleY = scale;
			this.areaProgressBar.Y = (circleSize - this.areaProgressBar.Height) / 2f;

			// Markers are spaced evenly with a gap at each end; with five markers and width 450
			// the offset is 75, so X runs from 75 to 375.
			int offset = width / (this.consoleAreaLevelIcons.Count + 1);
			int xPos = offset;

			for (int i = 0; i < this.consoleAreaLevelIcons.Count; i++)
			{
				this.consoleAreaLevelIcons[i].Layout(circleSize, circleSize);
				this.consoleAreaLevelIcons[i].ScaleX = this.consoleAreaLevelIcons[i].ScaleY = scale;
				this.consoleAreaLevelIcons[i].X = xPos;
				this.consoleAreaLevelIcons[i].Y = circleSize/2;
				xPos += offset;
			}
		}

		public override void Update(float timeElapsed)
		{
			this.changeIndicator.Update(timeElapsed);
		}
	}
}
