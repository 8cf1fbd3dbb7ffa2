/*
 * An invisible box matching the formation's bounds, rebuilt from them on each resize.
 */
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.Tutorial.Blockers
{
    public class FormationBlocker : BlockerClip
    {
        Drawable formation = new Drawable();

        public FormationBlocker(TutorialBlocker blocker) : base(blocker)
        {
            this.addChild(formation);
            formation.Alpha = 0.0f;
        }

        protected override void InitBlocker(int width, int height)
        {
            Rect formationRect = blocker.Controller.Formation.FormationBounds;
            // Width and height are truncated to int, e.g. 250.7 becomes 250, so the box can fall a
            // fraction short.
            formation.GetSprite().SetAsBox((int)formationRect.width, (int)formationRect.height);

            formation.X = formationRect.x;
            formation.Y = formationRect.y;
        }
    }
}
