/*
 * Holds the rectangle heroes and monsters move within and derives positions from it. The positions
 * are the monster spawn and target x, random spawn y values, and a scale factor that grows as the
 * area widens. The area starts at full screen width, inset vertically. SetPlayArea or
 * Set1080Preset can replace it.
 */
using System;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen {
	public class GamePlayAreaRect {
		private Rect playArea = new Rect();

		private System.Random random = new System.Random();

		public static readonly float DEFAULT_PLAY_AREA_WIDTH = 1000;
		public static readonly float DEFAULT_FORMATION_WIDTH = 480;

		public GamePlayAreaRect() {
			// Default preset.
			playArea = new Rect(0, 100, GameSettings.ScreenWidth, GameSettings.ScreenHeight - 200);
		}

		public Rect PlayAreaRect { get { return playArea; } }
		public int PlayAreaLeft { get { return (int)playArea.xMin; } }
		public int PlayAreaRight { get {return (int)playArea.xMax; } }
		/// <summary>
		/// Both offsets are multiplied by PlayAreaScaleFactor, so wider areas spawn monsters
		/// farther out and let them travel farther past the left edge.
		/// </summary>
		public int SpawnX { get { return (int)(playArea.xMax + Monster.MONSTER_SPAWN_X_OFFSCREEN * PlayAreaScaleFactor); } }
		public int TargetX { get { return (int)(playArea.x - Monster.MONSTER_TRANSITION_THRESHOLD * PlayAreaScaleFactor); } }
		/// <summary>
		/// Example: height 420 with the defaults gives y from playArea.y up to playArea.y + 370.
		/// With startPercent 0.5, startOffset is 210 and the range is 160. Overlapping percents
		/// make the range negative.
		/// </summary>
		public int GetRandomSpawnY(float startPercent = 0, float endPercent = 1.0f) {
			float padding = 50;
			float height = playArea.height - padding;
			float startOffset = playArea.height * startPercent;
			float endOffset = playArea.height * (1.0f - endPercent);
			height = height - startOffset - endOffset;

			return (int)(playArea.y + startOffset + random.NextDouble() * height);
		}
		/// <summary>
		/// Example: width 1280 gives 800 / 520, about 1.54. Width 1000 gives 1, and width 480 gives
		/// 0.
		/// </summary>
		public float PlayAreaScaleFactor { get { return (playArea.width - DEFAULT_FORMATION_WIDTH) 
				/ (DEFAULT_PLAY_AREA_WIDTH - DEFAULT_FORMATION_WIDTH); } }

		public void SetPlayArea(int x, int y, int width, int height) {
			playArea = new Rect(x, y, width, height);
		}

		public void Set1080Preset(float playerAreaScale, int width = -1) {
			// -1 is the marker for "use the current screen width".
			if (width == -1) {
				width = GameSettings.ScreenWidth; // Don't assume 1280x720
			}

			SetPlayArea(0, 325, (int)(width * (1.0f/playerAreaScale)), 425);
		}
	}
}
