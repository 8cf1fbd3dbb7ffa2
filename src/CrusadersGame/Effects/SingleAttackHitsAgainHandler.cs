/*
 * Makes a hero attack that hit exactly one monster hit that monster again. When the source hero
 * starts an attack, the attack is recorded in waiting, after an optional filter on attack IDs.
 * When the attack's first animation sequence finishes, the lone hit monster is added to the
 * attack's targets with a multiplier. The attack is then forgotten, so the extra hit happens at
 * most once per attack.
 */
using UnityEngine;
using CrusadersGame.GameScreen;
using System.Collections.Generic;
using CrusadersGame.Defs;
using System.Linq;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects
{
    public class SingleAttackHitsAgainHandler : ActiveEffectKeyHandler
    {
        Hero source;
        EffectKey effectKey;
        HashSet<HeroAttackInstance> waiting = new HashSet<HeroAttackInstance>();

        public void Init(Hero source, EffectKey effectKey)
        {
            this.source = source;
            this.effectKey = effectKey;
        }

        protected override void AddEffect()
        {
            source.OnAttackStarted += AttackStarted;
            source.OnAttackEnded += AttackDone;
        }

        void AttackStarted(HeroAttackInstance attack)
        {
            // When optional_attack_ids is present, only attacks whose original definition ID is
            // listed qualify. Without that key every attack qualifies.
            if (effectKey.Data.ContainsKey("optional_attack_ids"))
            {
                if (!SafeRead.ListInt(effectKey.Data, "optional_attack_ids", null, true).Contains(attack.OriginalAttackDef.ID))
                {
                    return;
                }
            }
            // The set check keeps one attack instance from subscribing twice.
            if (!waiting.Contains(attack))
            {
                waiting.Add(attack);
                attack.OnAnimationSequenceFinished += FirstAttackPartFinished;
            }
        }

        void FirstAttackPartFinished(HeroAttackInstance attack, AttackDef.AttackFrameSequence seq)
        {
            if(attack.HitMonsters.Count() == 1) {
                // The multiplier is 1 plus the effect amount as a fraction. For example, an amount
                // of 50 gives 1.5.
                attack.TargetSource.AddSpecificTarget(attack.HitMonsters.First().TargetMonster, (effectKey.GetDefaultComputedAmount() / 100d) + 1);
            }
            // Unsubscribing here limits the handler to the first sequence; later sequences of the
            // same attack are ignored.
            attack.OnAnimationSequenceFinished -= FirstAttackPartFinished;
            waiting.Remove(attack);
        }

        void AttackDone(HeroAttackInstance attack)
        {
            // Cleans up attacks that ended before any sequence finished, so their subscriptions
            // don't linger.
            if (waiting.Contains(attack))
            {
                attack.OnAnimationSequenceFinished -= FirstAttackPartFinished;
                waiting.Remove(attack);
            }
        }

        protected override void RemoveEffect()
        {
            // Handlers on attacks still in flight are detached before the set is cleared.
            foreach (var wait in waiting)
            {
                wait.OnAnimationSequenceFinished -= FirstAttackPartFinished;
            }
            waiting.Clear();
            source.OnAttackStarted -= AttackStarted;
            source.OnAttackEnded -= AttackDone;
        }
    }
}
