/*
 * An invisible full-width box at the top of the screen, as tall as the height the top bar reports
 * using, e.g. 1920 by 90 if it uses 90.
 */
using UnityGameEngine.Display;

namespace CrusadersGame.Tutorial.Blockers
{
    public class TopBarBlocker : BlockerClip
    {
        Drawable topBar = new Drawable();

        public TopBarBlocker(TutorialBlocker blocker) : base(blocker)
        {
            this.addChild(topBar);
            topBar.Alpha = 0.0f;
        }

        protected override void InitBlocker(int width, int height)
        {
            topBar.GetSprite().SetAsBox(width, (int)blocker.UIController.TopBar.GetScreenHeightUsed());
        }
    }
}
