/*
 * Abstract base for actions driven by an effect key. Init stores the key, and Execute stores the
 * controller, calls the subclass's ExecuteInternal and always reports success. Finished is left
 * for subclasses to define. Init has to run before Execute for baseEffectKey to be set when
 * ExecuteInternal runs.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.Effects;

using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Actions
{
    public abstract class EffectAction : GameAction
    {
        protected EffectKeyHandler baseEffectKey;
        protected CrusadersGameController controller;

        protected abstract void ExecuteInternal();
        public abstract void Finished();


        protected EffectAction()
        {
        }

        public void Init(EffectKeyHandler baseEffectKey)
        {
            this.baseEffectKey = baseEffectKey;
        }

        public bool Execute(CrusadersGameController controller)
        {
            this.controller = controller;
            ExecuteInternal();
            return true;
        }

    }
}
