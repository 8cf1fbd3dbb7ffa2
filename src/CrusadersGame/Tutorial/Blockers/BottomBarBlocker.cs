/*
 * An invisible box covering the screen from the top of the bottom bar, not counting its tab,
 * downward.
 */
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.Tutorial.Blockers
{
    public class BottomBarBlocker : BlockerClip
    {
        Drawable bottomBar = new Drawable();

        public BottomBarBlocker(TutorialBlocker blocker) : base(blocker)
        {
            this.addChild(bottomBar);
            bottomBar.Alpha = 0.0f;
        }

        public override void Added()
        {

        }

        protected override void InitBlocker(int width, int height)
        {
            // E.g. with height 1080 and a bar using 200 with a 40 tab, bottomBounds is 160 and the
            // box starts at Y 920. Being full screen height, it runs past the bottom edge.
            int bottomBounds = (int)(blocker.UIController.BottomBar.GetScreenHeightUsed() - GameScreen.UISettings.BottomBarTabHeight);

            bottomBar.GetSprite().SetAsBox(width, height);

            bottomBar.Y = height - bottomBounds;
        }
    }
}
