/*
 * Keeps track of effects applied to monsters so they can be taken back later. Apply asks the
 * subclass for a monster's effects, applies each one and records it under that monster. Remove
 * undoes those effects unless the subclass set effectsPersistAfterRemoval, then forgets the
 * monster. Calling Apply twice for one monster adds to the same list.
 */
using System.Collections.Generic;
using CrusadersGame.Effects;
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    public abstract class AdditionalMonsterEffects
    {
        protected bool effectsPersistAfterRemoval;

        private Dictionary<Monster, List<Effect>> effects = new Dictionary<Monster, List<Effect>>();

        protected abstract IEnumerable<Effect> GetMonsterEffects(CrusadersGameController controller, Monster monster, IEffectSource source);

        protected AdditionalMonsterEffects()
        {
        }

        public void Apply(CrusadersGameController controller, IEffectSource source, Monster monster)
        {
            if (!effects.ContainsKey(monster))
            {
                effects[monster] = new List<Effect>();
            }

            foreach (Effect effect in GetMonsterEffects(controller, monster, source))
            {
                // The effect is recorded after this call no matter what the requirement check
                // decided.
                effect.CheckRequirementsAndApply();
                effects[monster].Add(effect);
            }
        }

        /// <summary>
        /// Does nothing for a monster that Apply never saw.
        /// </summary>
        public void Remove(CrusadersGameController controller, Monster monster)
        {
            if (effects.ContainsKey(monster))
            {
                if(!effectsPersistAfterRemoval)
                    foreach (Effect effect in effects[monster])
                    {
                        effect.UnApply();
                    }
                effects.Remove(monster);
            }
        }
    }
}
