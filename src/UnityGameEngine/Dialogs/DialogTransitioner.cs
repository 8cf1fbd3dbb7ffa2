/*
 * Base dialog transitioner: it holds the dialog to move and an Active flag that subclasses raise
 * while animating. Its virtual methods do nothing and never invoke the callback, and
 * GetTargetPosition returns (0, 0).
 */
using System;
using UnityEngine;

namespace UnityGameEngine.Dialogs
{
    public class DialogTransitioner
    {
        protected Dialog dialog;

        public DialogTransitioner(Dialog d)
        {
            this.Active = false;

            this.dialog = d;
        }

        public bool Active { get; protected set; }

        /// <summary>
        /// Blank transition out method.
        /// </summary>
        public virtual void TransitionOut(Action transitionOutFinished) 
        {

        }

        /// <summary>
        /// Blank transition in method.
        /// </summary>
        public virtual void TransitionIn(Action transitionInFinished = null)
        {
           
        }

        protected virtual void Transition(Action callback)
        {

        }

        public virtual Vector2 GetTargetPosition()
        { 
            return new Vector2();
        }
    }
}
