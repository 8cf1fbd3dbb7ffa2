/*
 * Wraps a delegate and one or two stored values as a game action, so work can be queued now and
 * run later with the controller supplied at execution time. Both variants keep the effect key
 * handler and the values given at construction. When Execute runs, they pass these to the callback
 * along with the controller.
 */
using System;

using CrusadersGame.Actions;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Actions
{
    public class SimpleCallbackAction<T> : GameAction
    {
        private Action<CrusadersGameController, EffectKeyHandler, T>      callback;
        private EffectKeyHandler                                          effectKeyHandler;
        private T                                                         value;

        public SimpleCallbackAction(EffectKeyHandler effectKeyHandler, T value, Action<CrusadersGameController, EffectKeyHandler, T> callback)
        {
            this.callback           = callback;
            this.effectKeyHandler   = effectKeyHandler;
            this.value              = value;
        }

        /// <summary>
        /// A null callback is skipped; true is returned in either case.
        /// </summary>
        public bool Execute(CrusadersGameController controller)
        {
            if (callback != null)
                callback(controller, effectKeyHandler, value);
	        return true;
        }

    }

    public class SimpleCallbackAction<T,U> : GameAction
    {
        private Action<CrusadersGameController, EffectKeyHandler, T, U>     callback;
        private EffectKeyHandler                                            effectKeyHandler;
        private T                                                           value1;
        private U                                                           value2;


        public SimpleCallbackAction(EffectKeyHandler effectKeyHandler, T value1, U value2, Action<CrusadersGameController, EffectKeyHandler, T,U> callback)
        {
            this.callback           = callback;
            this.effectKeyHandler   = effectKeyHandler;
            this.value1             = value1;
            this.value2             = value2;
        }

        /// <summary>
        /// Same as the one-value form: a null callback is skipped, and true is returned.
        /// </summary>
        public bool Execute(CrusadersGameController controller)
        {
            if (callback != null)
                callback(controller, effectKeyHandler, value1, value2);
	        return true;
        }

    }
}
