/*
 * On apply, gives the slot's hero temporary HP equal to the base HP times the bonus multiplier. If
 * activation succeeds, it registers a per-frame update that drains the HP in slices proportional
 * to elapsed time. If the temporary HP source changes, the effect unapplies itself. Removal stops
 * the frame updates.
 */
using UnityEngine;
using System.Collections.Generic;
using CrusadersGame.GameScreen;
using UnityGameEngine.Core;

namespace CrusadersGame.Effects
{
    // Removes the given amount of Temporary HP from a hero over a given set time.
    // Only applies to Heroes for now.
    public class TimedTemporaryHPEffectHandler : ActiveEffectKeyHandler
    {
        private Effect effect;
        private FormationSlot targetSlot;
        private Hero target;

        private double activeTime;
        private double baseHP;
        private double hp;

        private bool hasTempHP;

        public void Init(Effect effect, FormationSlot targetSlot, double baseHP, double activeTime)
        {
            this.effect = effect;
            target = null;
            this.targetSlot = targetSlot;
            this.activeTime = activeTime;
            this.baseHP = baseHP;
            hp = baseHP * effect.BonusMult;
        }

        protected override void AddEffect()
        {
            effect.OnBonusesChanged += BonusChanged;

            target = targetSlot.GetHero();

            // An empty slot or a non-Hero type gets no temporary HP and no frame update.
            if (target != null && target.Type == Hero.HeroType.Hero)
            {
                // TempHPSourceChanged is passed as the callback so this effect ends itself when
                // its temporary HP is replaced.
                if (target.ActivateTemporaryHP(hp, effect, TempHPSourceChanged))
                {
                    hasTempHP = true;
                    EnterFrameManager.Instance.Add(this, Update, false);
                }
            }
        }

        private void Update(float timeElapsed)
        {
            if (hasTempHP && target != null)
            {
                // Example: hp 200, activeTime 10 and a 0.5-second frame remove 10; at a constant
                // hp, 10 seconds drain all 200. A bonus change alters hp, and so the drain rate,
                // mid-way.
                double removeHP = hp * (timeElapsed / activeTime);

                target.RemoveTempHP(removeHP);
            }
        }

        private void TempHPSourceChanged()
        {
            effect.UnApply();
        }

        protected override void RemoveEffect()
        {
            effect.OnBonusesChanged -= BonusChanged;
            // The update is removed only if it was added.
            if (hasTempHP)
            {
                EnterFrameManager.Instance.Remove(this);
            }
            target = null;
        }

        private void BonusChanged()
        {
            hp = baseHP * effect.BonusMult;
        }
    }
}
