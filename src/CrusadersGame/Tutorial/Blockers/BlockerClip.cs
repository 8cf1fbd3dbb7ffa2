/*
 * Base class for invisible tutorial blocker shapes. Each subclass sizes its shape in InitBlocker,
 * which this constructor calls with the game's screen size and Resize calls again.
 */
using UnityGameEngine.Display;

namespace CrusadersGame.Tutorial.Blockers
{
    public abstract class BlockerClip : Drawable
    {
        protected TutorialBlocker blocker;

        protected abstract void InitBlocker(int width, int height);

        public BlockerClip(TutorialBlocker blocker)
        {
            this.blocker = blocker;
            // Runs after the derived class's field initializers, so the shape Drawables already
            // exist, but before its constructor body. blocker is assigned first because
            // InitBlocker implementations read it.
            InitBlocker(GameSettings.ScreenWidth, GameSettings.ScreenHeight);
        }

        public void Resize(int screenWidth, int screenHeight)
        {
            InitBlocker(screenWidth, screenHeight);
        }

        public virtual void Added()
        {

        }

        public virtual void Removed()
        {

        }
    }
}
