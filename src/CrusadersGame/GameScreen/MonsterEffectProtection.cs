/*
 * Builds one reduce_monster_damage effect per monster from a details dictionary. "amount" gives
 * the value, the optional "effect_details" gives extra effect data, and the optional
 * "affects_generated_monsters" (default true) decides whether objective-generated monsters are
 * covered. The persistence flag in the base class stays false, so Remove undoes these effects.
 */
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Effects;
using CrusadersGame.Defs;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    public class MonsterEffectProtection : AdditionalMonsterEffects
    {
        double amount;
        Dictionary<string, object> copyData = new Dictionary<string, object>();
        bool affectsGeneratedMonsters = true;

        public MonsterEffectProtection(Dictionary<string, object> details)
        {
            amount = SafeRead.Double(details, "amount");

            if (details.ContainsKey("effect_details"))
                copyData = SafeRead.DictStrObj(details, "effect_details");

            if (details.ContainsKey("affects_generated_monsters"))
                affectsGeneratedMonsters = SafeRead.Bool(details, "affects_generated_monsters");
        }

        protected override IEnumerable<Effect> GetMonsterEffects(CrusadersGameController controller, Monster monster, IEffectSource source)
        {
            if(!affectsGeneratedMonsters && monster.MonsterDef.IsObjectiveGeneratedMonster)
                return Enumerable.Empty<Effect>();
            // Each effect gets the result of Utils.CopyObject on the stored details, not the
            // stored dictionary itself.
            Dictionary<string, object> effectData = Utils.CopyObject(copyData);
            // Invariant culture keeps a dot as the decimal separator, so 0.25 becomes
            // "reduce_monster_damage,0.25" in any locale.
            Effect effect = new Effect(controller, source, EffectDef.GetEffectDefFromString("reduce_monster_damage," + amount.ToString(System.Globalization.CultureInfo.InvariantCulture), effectData), monster);
            return effect.ToSingleEnumerable();
        }
    }
}
