/*
 * Calls Fire when the controller's tutorial blocker receives a mouse click on its container. The
 * clicked Drawable is ignored, so any click on the blocker counts.
 */
using UnityGameEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.Tutorial.Conditions
{
    public class BlockerClicked : OneShotConditionHandler
    {
        public BlockerClicked()
        {
        }

        protected override void StartWaiting()
        {
            controller.TutorialBlocker.Events.ContainerMouseClick += Clicked;
        }

        protected override void StopWaiting()
        {
            controller.TutorialBlocker.Events.ContainerMouseClick -= Clicked;
        }

        private void Clicked(Drawable e)
        {
            Fire();
        }
    }
}
