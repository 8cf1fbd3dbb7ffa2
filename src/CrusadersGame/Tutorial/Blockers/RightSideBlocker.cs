/*
 * An invisible full-height box covering everything from 32 units right of the formation bounds to
 * the screen's right edge.
 */
using UnityEngine;
using UnityEngine.Video;
using UnityGameEngine.Display;

namespace CrusadersGame.Tutorial.Blockers
{
    public class RightSideBlocker : BlockerClip
    {
        Drawable rightSide = new Drawable();

        public RightSideBlocker(TutorialBlocker blocker) : base(blocker)
        {
            this.addChild(rightSide);
            rightSide.Alpha = 0.0f;
        }

        protected override void InitBlocker(int width, int height)
        {
            // E.g. with formation xMax 600 on a 1920 screen, the box starts at 632 and is 1288
            // wide.
            int rightSideStartX = (int)(blocker.Controller.Formation.FormationBounds.xMax + 32.0f);
            rightSide.GetSprite().SetAsBox(width - rightSideStartX, height);

            rightSide.X = rightSideStartX;
        }
    }
}
