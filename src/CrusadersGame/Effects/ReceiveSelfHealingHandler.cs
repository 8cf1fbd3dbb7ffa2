/*
 * Gives the source hero back a percentage of the healing it performs. PerformedHeal adds up the
 * real amounts healed during a frame. Update then heals the source once by that total times the
 * effect key's amount divided by 100, and resets the total. While the hero is benched it heals the
 * hero directly, otherwise it heals through the hero's formation slot.
 */
using UnityEngine;
using CrusadersGame.GameScreen;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using CrusadersGame.Defs;

namespace CrusadersGame.Effects
{
    public class ReceiveSelfHealingHandler : ActiveEffectKeyHandler
    {
        Hero source;
        EffectKey effect;
        double totalHeal;

        public void Init(Hero source, EffectKey effect)
        {
            this.source = source;
            this.effect = effect;
        }

        protected override void AddEffect()
        {
            source.OnPerformedHeal += PerformedHeal;
            EnterFrameManager.Instance.Add(this, Update);
        }

        protected override void RemoveEffect()
        {
            source.OnPerformedHeal -= PerformedHeal;
            EnterFrameManager.Instance.Remove(this);
        }

        void PerformedHeal(Hero target, double tryAmount, double scaledAmount, double realAmount)
        {
            // Only realAmount, the health actually restored, counts; attempted and scaled amounts
            // are ignored.
            totalHeal += realAmount;
        }

        void Update(float timeElapsed)
        {
            if (totalHeal > 0)
            {
                if (source.Benched)
                {
                    // For example, 200 healed this frame with an amount of 10 gives 200 × 10 / 100
                    // = 20.
                    source.HealHealthFromSource(totalHeal * effect.GetDefaultComputedAmount() / 100d, effect.ParentEffect);
                }
                else
                {
                    var slot = controller.Formation.Slots[source.SlotID];
                    slot.HealHero(totalHeal * (effect.GetDefaultComputedAmount()) / 100d, effect.ParentEffect);
                }
                // Zeroed so that each heal is returned only once.
                totalHeal = 0d;
            }
        }
    }
}
