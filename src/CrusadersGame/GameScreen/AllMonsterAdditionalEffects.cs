/*
 * Gives each monster one new Effect per stored effect-data dictionary, with the source and the
 * monster attached. By default the effects stay after removal, and the source monster is included.
 */
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Effects;
using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen
{
    public class AllMonsterAdditionalEffects : AdditionalMonsterEffects
    {
        List<Dictionary<string, object>> effects;
        bool includingSource;

        public AllMonsterAdditionalEffects(List<Dictionary<string, object>> effects, bool effectsPersistAfterRemoval = true, bool includingSource = true)
        {
            this.effects = effects;
            this.effectsPersistAfterRemoval = effectsPersistAfterRemoval;
            this.includingSource = includingSource;
        }

        protected override IEnumerable<Effect> GetMonsterEffects(CrusadersGameController controller, Monster monster, IEffectSource source)
        {
            // This is a reference comparison: when the monster is the source itself and
            // includingSource is false, nothing is applied.
            if ((object)monster == (object)source && !includingSource)
                return Enumerable.Empty<Effect>();
            // The query is lazy, so each enumeration by Apply builds fresh Effect objects.
            return (from effectData in effects select new Effect(controller, source, EffectDef.GetEffectDefFromString(null, effectData), monster));
        }
    }
}
