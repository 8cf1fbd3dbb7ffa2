/*
 * Names an effect source with a fixed string and a settable EffectDef, for effects not tied to a
 * hero or upgrade.
 */
using UnityEngine;
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;

namespace CrusadersGame.Effects
{
    public sealed class SimpleEffectSource : IEffectSource, ICrusadersObject
    {
        public readonly string Name;
        public SimpleEffectSource(string name)
        {
            Name = name;
        }

        public EffectDef EffectDef { get; set; }
    }
}
