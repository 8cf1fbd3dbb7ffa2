/*
 * Root screen of the business test. Building it registers Update with EnterFrameManager,
 * initializes an AdCapGame and adds the game as a child. Each Update advances the game and a
 * pan-zoom container.
 */
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace TestAdGame {
	public class TestAdScreen : Drawable {
		PanZoomContainer mapContainer = new PanZoomContainer();
		AdCapGame game = new AdCapGame();
		public TestAdScreen() {
			Init();
		}

		public void Init() {
			UnityGameEngine.Core.EnterFrameManager.Instance.Add(this, Update);
			game.Init();
			game.Show(this);
		}

		void MapLoaded(Drawable map) {
			mapContainer.SetContents(map);
			mapContainer.SetZoomLevels(.01f, 2);
			// Leaves 200 on each side horizontally and 100 above and below, matching the X and Y
			// set next.
			mapContainer.SetSize(EngineSettings.ScreenWidth - 400, EngineSettings.ScreenHeight - 200);
			mapContainer.X = 200;
			mapContainer.Y = 100;
		}

		internal void ResolutionChanged(int x, int y) {

		}

		internal void Closing() {

		}

		internal void TogglePause(bool pause) {
		}
		public void Update(float timeElapsed) {
			game.Update(timeElapsed);
			mapContainer.Update(timeElapsed);
		}
	}
}
