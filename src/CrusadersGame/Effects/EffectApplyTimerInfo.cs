/*
 * Holds the timing settings for an effect's reapply timer. ReadData fills them from a def
 * dictionary. GetNextReapplyDuration draws a duration between the two bounds and passes it through
 * the effect's "formation_ability_timer_mod" chain. Describe formats the same bounds for display.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects
{
    public class EffectApplyTimerInfo
    {
        public bool HasTimer { get; internal set; }

        public RefPair<float, float> TimerDuration { get; internal set; }

        public bool RandomTimerStart { get; internal set; }

        public EffectDef EffectDef { get; internal set; }

        public EffectApplyTimerInfo(EffectDef effectDef)
        {
            EffectDef = effectDef;
            HasTimer = false;
            RandomTimerStart = false;
            // Defaults to no timer and a fixed 60-second duration.
            TimerDuration = new RefPair<float, float>(60f, 60f);
        }

        public float GetNextReapplyDuration(Effect effect)
        {
            // Uniform draw between the bounds: with 10 and 20 and a draw of 0.3, the duration is
            // 13 before modification.
            double time = TimerDuration.First + Utils.RandomDouble() * (TimerDuration.Second - TimerDuration.First);
            return (float)BuffedTime(effect, time);
        }

        private double BuffedTime(Effect effect, double time)
        {
            if (effect.EffectBonuses == null)
            {
                return time;
            }
            return effect.EffectBonuses.GetEffectChainValue("formation_ability_timer_mod", time, new EffectKeyQueryParams(effect.Controller, false, true, true, false, true, null));
        }

        public void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("on_timer"))
            {
                float duration = (float)SafeRead.Double(data, "on_timer");
                TimerDuration = new RefPair<float, float>(duration, duration);
                HasTimer = true;
                if (data.ContainsKey("random_timer_start"))
                {
                    RandomTimerStart = SafeRead.Bool(data, "random_timer_start");
                }
            }
            // This block runs after on_timer. When both are present, the random bounds replace the
            // fixed ones, while RandomTimerStart keeps its value from on_timer. It needs the flag
            // to be true and both bounds to be present.
            if (data.ContainsKey("on_random_timer") && SafeRead.Bool(data, "on_random_timer") && data.ContainsKey("random_timer_min") && data.ContainsKey("random_timer_max"))
            {
                HasTimer = true;
                float first = (float)SafeRead.Double(data, "random_timer_min");
                float second = (float)SafeRead.Double(data, "random_timer_max");
                TimerDuration = new RefPair<float, float>(first, second);
            }
        }

        public string Describe(Effect effect)
        {
            double buffedFirst = BuffedTime(effect, TimerDuration.First);
            // Compares the unmodified bounds. A single value is rounded up, so a buffed 0.4 reads
            // "Second" and 4.2 reads "5 Seconds". Range values are shown unrounded.
            if (TimerDuration.First == TimerDuration.Second)
            {
                if (Math.Ceiling(buffedFirst) == 1.0)
                {
                    return "Second";
                }
                return Math.Ceiling(buffedFirst) + " Seconds";
            }
            double buffedSecond = BuffedTime(effect, TimerDuration.Second);
            return buffedFirst + " to " + buffedSecond + " Seconds";
        }
    }
}
