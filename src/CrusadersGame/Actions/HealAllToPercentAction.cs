/*
 * Heals every living hero in the formation up to a fixed share of their maximum health. Heroes
 * already at or above that level are left alone.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.Effects;

using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Actions
{
    public class HealAllToPercentAction : GameAction
    {
        private double percent;
        private Effect source;

        public HealAllToPercentAction(double percentValue, Effect source)
        {
            // The percentage is stored as a fraction, so 75 becomes 0.75.
            this.percent = percentValue / 100f;
            this.source = source;
        }

        public bool Execute(CrusadersGameController controller)
        {
            foreach (FormationSlot slot in controller.Formation.Slots)
            {
                if (slot.HasHero)
                {
                    var hero = slot.GetHero();
                    if (hero.Alive && hero.Health < hero.MaxHealth * percent)
                    {
                        // Only the shortfall is healed. With max health 1000, percent 0.75 and
                        // health 600, the hero is healed by 150 to reach 750; a hero at 800 is
                        // skipped.
                        slot.HealHero((hero.MaxHealth * percent) - hero.Health, source);
                    }
                }
            }

            return true;
        }

    }
}
