/*
 * A bottom bar panel that adds nothing beyond its base; ConsoleBottomBar shows it for the
 * ConsoleDefault tab.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine;
using UnityGameEngine.Utilities;

using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameScreen.UIComponents.BottomBar;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar {
	public class ConsoleDefaultPanel : BottomBarPanel {

		public ConsoleDefaultPanel (CrusadersGameController gameController) : base (gameController) {
		}
	}
}
