/*
 * Tests whether a dialog of type T is open on the dialogs layer, is not mid-transition and passes
 * the optional extra check. The lookup uses T's full name, while the manager's events are filtered
 * by T's short class name. Both transition and availability events call ConditionUpdated when the
 * name matches.
 */
using System;
using UnityGameEngine.Dialogs;

namespace CrusadersGame.Tutorial.Conditions
{
    public class DialogAvailable<T> : TutorialConditionHandler where T : Dialog
    {
        protected string dialogClassName;
        protected string dialogFullName;
        /// <summary>
        /// Null means no extra test. Otherwise it runs only on a dialog that was found and is not
        /// transitioning.
        /// </summary>
        protected Func<T, bool> additionalCheck;

        public DialogAvailable(Func<T, bool> additionalCheck = null)
        {
            dialogClassName = typeof(T).Name;
            dialogFullName = typeof(T).FullName;
            this.additionalCheck = additionalCheck;
        }

        public override bool CheckCondition(TutorialStateDef.NameAndParams condition)
        {
            T dialog = (T)DialogManager.Instance.GetActiveDialog(dialogFullName, DialogManager.UseLayer.Dialogs);
            return dialog != null && !dialog.IsTransitioning && (additionalCheck == null || additionalCheck(dialog));
        }

        protected override void StartWaiting()
        {
            DialogManager.Instance.DialogTransitioned += DialogTransitioned;
            DialogManager.Instance.DialogAvailableChanged += DialogAvailableChanged;
        }

        protected override void StopWaiting()
        {
            DialogManager.Instance.DialogTransitioned -= DialogTransitioned;
            DialogManager.Instance.DialogAvailableChanged -= DialogAvailableChanged;
        }

        private void DialogAvailableChanged(string dialogClassName)
        {
            // The parameter shadows the field, so this.dialogClassName is needed to compare
            // against T's short name.
            if (dialogClassName == this.dialogClassName) ConditionUpdated();
        }

        private void DialogTransitioned(string dialogClassName, DialogManager.TransitionType transition)
        {
            if (dialogClassName == this.dialogClassName) ConditionUpdated();
        }
    }
}
