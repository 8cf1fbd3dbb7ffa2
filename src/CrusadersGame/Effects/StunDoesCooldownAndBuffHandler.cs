/*
 * While applied, listens for the end of each attack by the source hero. When an attack stuns at
 * least one monster, it applies two one-shot effects to that hero. The first is next-attack bonus
 * damage, scaled by the number of stunned monsters and capped by the key's "limit" amount. The
 * second reduces the cooldown of the attack that just ran by the key's "cooldown" value. If
 * "optional_attack_ids" is present, only attacks whose original id is listed count.
 */
using UnityEngine;
using System.Linq;
using CrusadersGame.GameScreen;
using CrusadersGame.Defs;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects
{
    public class StunDoesCooldownAndBuffHandler : ActiveEffectKeyHandler
    {
        Hero source;
        EffectKey effectKey;

        public void Init(Hero source, EffectKey effectKey)
        {
            this.source = source;
            this.effectKey = effectKey;
        }

        protected override void AddEffect()
        {
            source.OnAttackEnded += AttackDone;
        }

        private void AttackDone(HeroAttackInstance attack)
        {
            if (effectKey.Data.ContainsKey("optional_attack_ids"))
            {
                var optionalAttackIds = SafeRead.ListInt(effectKey.Data, "optional_attack_ids", null, true);
                // Matches on OriginalAttackDef, so the listed ids refer to the attack's original
                // definition.
                if (!optionalAttackIds.Contains(attack.OriginalAttackDef.ID))
                {
                    return;
                }
            }

            int numStunned = attack.StunnedMonsters.Count();

            if (numStunned > 0)
            {
                double bonus = effectKey.GetDefaultComputedAmount();
                double limit = effectKey.GetDefaultComputedAmount("limit");
                // Example: amount 10, limit 25 and 3 stunned gives min(25, 30) = 25.
                bonus = System.Math.Min(limit, bonus * numStunned);

                // Formats with the invariant culture so the decimal point is a dot; a comma
                // decimal would split into an extra parameter of this comma-separated def string.
                var effectDef = EffectDef.GetEffectDefFromString("next_attack_bonus_damage," + bonus.ToString(System.Globalization.CultureInfo.InvariantCulture));
                var effect = new Effect(controller, effectKey.Source, effectDef, source);
                effect.Owner = source;
                effect.RemoveOnFinish();
                effect.CheckRequirementsAndApply();

                // The def's parameters are the cooldown amount followed by the attack id, so the
                // reduction targets the attack that stunned.
                var reductionEffectDef = EffectDef.GetEffectDefFromString("next_attack_reduce_cooldown," + 
                    SafeRead.Double(effectKey.Data, "cooldown") + "," + attack.OriginalAttackDef.ID);
                var reductionEffect = new Effect(controller, effectKey.Source, reductionEffectDef, source);
                reductionEffect.Owner = source;
                reductionEffect.RemoveOnFinish();
                reductionEffect.CheckRequirementsAndApply();
            }
        }

        protected override void RemoveEffect()
        {
            source.OnAttackEnded -= AttackDone;
        }
    }
}
