/*
 * An invisible full-screen box. While added, it puts the "no_area_clicks" option on the tutorial
 * controller, and it takes the option off again when removed.
 */
using UnityGameEngine.Display;

namespace CrusadersGame.Tutorial.Blockers
{
    public class AllBlocker : BlockerClip
    {
        Drawable all = new Drawable();

        public AllBlocker(TutorialBlocker blocker) : base(blocker)
        {
            this.addChild(all);
            all.Alpha = 0.0f;
        }

        protected override void InitBlocker(int width, int height)
        {
            all.GetSprite().SetAsBox(width, height);
        }

        /// <summary>
        /// Added and Removed must be called as a pair, or the option stays set.
        /// </summary>
        public override void Added()
        {
            blocker.Controller.TutorialController.AddOption("no_area_clicks");
        }

        public override void Removed()
        {
            blocker.Controller.TutorialController.RemoveOption("no_area_clicks");
        }
    }
}
