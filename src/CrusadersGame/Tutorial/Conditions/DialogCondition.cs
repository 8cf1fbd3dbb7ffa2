/*
 * Base for dialog-based conditions. It re-checks on every change to the dialog manager's active
 * dialogs and leaves CheckCondition to subclasses.
 */
using UnityGameEngine.Dialogs;

namespace CrusadersGame.Tutorial.Conditions
{
    public abstract class DialogCondition : TutorialConditionHandler
    {
        protected DialogCondition()
        {
        }

        protected override void StartWaiting()
        {
            DialogManager.Instance.ActiveDialogsChanged += ConditionUpdated;
        }

        protected override void StopWaiting()
        {
            DialogManager.Instance.ActiveDialogsChanged -= ConditionUpdated;
        }
    }
}
