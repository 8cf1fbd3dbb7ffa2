using System;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace UnityGameEngine.GameScreenController
{
    /// <summary>
    /// Switches the game's screens. A shown screen goes on top in screenClip (below the game's UI
    /// layers) and becomes the active one; once the transition is over the old screen is hidden and
    /// the new one told. Update drives only the active screen.
    /// </summary>
    public class ScreenController
    {
        public Drawable screenClip = new Drawable();
        public ScreenTransitionFade transition;

        public GameScreen ActiveScreen { get; private set; }

        public ScreenController(GameBase game)
        {
            game.Root.addChild(screenClip);
        }

        public void Update(float timeElapsed)
        {
            if (ActiveScreen != null)
                ActiveScreen.Update(timeElapsed);
        }

        public void ScreenShown(GameScreen screen)
        {
            GameScreen old = ActiveScreen;
            ActiveScreen = screen;
            if (!screenClip.contains(screen))
                screenClip.addChild(screen);
            if (old == screen)
                return;
            if (old != null)
                old.BeginHide();
            if (transition != null)
                transition.Start(screen, () => TransitionDone(old, screen));
            else
                TransitionDone(old, screen);
        }

        private void TransitionDone(GameScreen old, GameScreen screen)
        {
            if (old != null)
            {
                old.Hide();
                old.HideTransitionComplete();
            }
            screen.TransitionComplete();
        }

        public void ScreenHidden(GameScreen screen)
        {
            if (ActiveScreen == screen)
                ActiveScreen = null;
        }
    }

    /// <summary>
    /// Fades the new screen in over the old one.
    /// </summary>
    public class ScreenTransitionFade
    {
        public float Time = 0.5f;
        private SimpleTween tween = new SimpleTween();

        public void Start(GameScreen screen, Action done)
        {
            screen.Alpha = 0;
            tween.Init((float a) => { screen.Alpha = a; }, SimpleTween.EaseLinear, 0, 1, Time);
            tween.OnFinish = () => done();
        }
    }
}
