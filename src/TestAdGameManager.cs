/*
 * GameManager subclass that creates a TestAdScreen when the game starts and passes resolution
 * changes, quitting and pausing on to it. game stays null until StartGame runs, hence the null
 * checks.
 */
using TestAdGame;
using UnityEngine;

public class TestAdGameManager : GameManager
{
    TestAdScreen game;
	protected override void StartGame() {
		base.StartGame();

        game = new TestAdScreen();
        rootDrawable.addChild(game);
	}

	protected override void ResolutionChanged() {
		base.ResolutionChanged();
		if(game != null) {
			game.ResolutionChanged((int)res.x, (int)res.y);
		}
	}

	protected override void ApplicationQuit() {
		if(game != null) {
			game.Closing();
		}
	}

	protected override void ApplicationPause(bool pause) {
		Debug.Log("Pause Triggered " + pause);
		if(game != null) {
			game.TogglePause(pause);
		}		
	}
}
