/*
 * Deals periodic damage to a hero, as a fraction of its max health, while at least one handler
 * keeps it active. Timers are shared per effect source in a static dictionary, so every handler
 * initialised with the same source drives one timer. A count of active handlers registers the
 * timer with the formation's timed actions on the first activation and marks it inactive when the
 * count returns to zero. Each execution's fraction comes from an effect-key query on the hero that
 * passes the stored health value and uses multiplicative combining.
 */
using UnityEngine;
using System.Collections.Generic;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using UnityGameEngine.Core;

namespace CrusadersGame.Effects
{
    public class TradeHealthForEffectKeyAmount : ActiveEffectKeyHandler
    {
        class TradeHealthTimer : EffectKeyTimedAction
        {
            private IEffectSource source;
            private int count = 0;
            double health;
            double time;
            Hero toDamage;

            CrusadersGameController controller;

            public TradeHealthTimer(CrusadersGameController controller, IEffectSource source, double health, double time)
            {
                // The timer starts inactive until the first Activate call.
                Active = false;

                this.controller = controller;
                this.source = source;
                this.health = health;
                this.time = time;

                toDamage = source.GetThisAs<Hero>();
            }

            public IEffectSource Source { get { return source; } }

            public void Activate()
            {
                // Example: two handlers activate, making the count 2, and the action is registered
                // once; one deactivates, leaving 1, and it stays active.
                count++;

                if (count == 1)
                {
                    Active = true;
                    controller.Formation.TimedActions.AddAction((float)time, this);
                }
            }

            public void Deactivate()
            {
                // Extra deactivations are ignored, so the count never goes below zero.
                if (count > 0)
                {
                    count--;

                    if (count == 0)
                    {
                        Active = false;
                    }
                }
            }

            public override bool Execute(CrusadersGameController controller)
            {
                // Skips the damage during transitions and when the hero is missing or dead,
                // returning false.
                if (!controller.Transistioning && toDamage != null && toDamage.Alive)
                {
                    double toDamagePercent = toDamage.EffectKeys.GetEffectKeyValue("buff_eiralon_blood_magic_health_and_dps",
                        null,
                        health,
                        EffectKeyCombineMode.Multiplicative,
                        new EffectKeyQueryParams(controller, false, true, true, false, true, null),
                        null);

                    // Example: a max health of 1000 and a fraction of 0.05 deal 50 damage.
                    toDamage.TakeDamage(toDamage.MaxHealth * toDamagePercent, null, Hero.HeroDamageType.Other);

                    return true;
                }

                return false;
            }

            public override void AmountChanged(double amount)
            {

            }
        }

        /// <summary>
        /// Static and shared by all handlers. Entries are added here but never removed, so later
        /// Init calls with the same source reuse the first timer and its health and time.
        /// </summary>
        private static Dictionary<IEffectSource, TradeHealthTimer> activeEffects = new Dictionary<IEffectSource, TradeHealthTimer>();

        private TradeHealthTimer effect;

        public void Init(IEffectSource source, Hero target, double health, double time)
        {
            if (!activeEffects.ContainsKey(source))
            {
                TradeHealthTimer timer = new TradeHealthTimer(controller, source, health, time);
                activeEffects.Add(source, timer);
            }

            // Every handler for a source holds the same timer, so AddEffect and RemoveEffect
            // adjust one shared count.
            effect = activeEffects[source];
        }

        protected override void AddEffect()
        {
            effect.Activate();
        }

        protected override void RemoveEffect()
        {
            effect.Deactivate();
        }
    }
}
