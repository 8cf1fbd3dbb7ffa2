/*
 * Builds the arrows that point into one effect indicator bubble from the formation slots its
 * owning effect comes from. If the effect's definition has requirements, an arrow starts at each
 * distinct slot those requirements resolve to in the bubble's formation, and the arrows take the
 * requirement color. Otherwise a single arrow starts at the effect owner's slot, colored by
 * whether the effect is a buff or a debuff. Init must bind the bubble before GenerateArrows runs,
 * because GenerateArrows reads the bubble's Owner and Slot.
 */
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using UnityEngine;

namespace CrusadersGame.FormationEffectIndicators.FormationArrows
{
    public class EffectIndicatorArrowGenerator : ArrowGenerator
    {
        protected FormationSlotEffectIndicator bubble;

        protected System.Collections.Generic.List<FormationSlot> fromSlots = new System.Collections.Generic.List<FormationSlot>();

        public EffectIndicatorArrowGenerator()
        {
        }

        public void Init(FormationSlotEffectIndicator bubble)
        {
            // The inherited Clear runs first, so a reused generator is reset before it points at
            // another bubble.
            Clear();
            this.bubble = bubble;
        }

        public override void GenerateArrows()
        {
            // An indicator with no owner effect, such as one just cleared, gets no arrows, and the
            // container is left as it was.
            if (bubble.Owner != null)
            {
                Effect owner = bubble.Owner;
                Formation parentFormation = bubble.Slot.ParentFormation;
                FormationSlot ownerSlot = owner.GetOwnerFormationSlot();
                Color color = ArrowContainer.BUFF_COLOR;
                if (owner.Def.BuffType == EffectDef.EffectBuffType.Debuff)
                {
                    color = ArrowContainer.DEBUFF_COLOR;
                }
                // fromSlots is a reused field, so it is emptied here to drop slots from the
                // previous call.
                fromSlots.Clear();
                if (owner.Def.Requirements != null && owner.Def.Requirements.Count > 0)
                {
                    fromSlots.AddRange(
                        owner.Def.Requirements
                        .SelectMany(req => parentFormation.GetFormationRequirementSlots(req, ownerSlot))
                        .Distinct());
                    // The requirement color is used only if some requirement resolved to a slot.
                    // For example, requirements resolving to {A,B} and {B} give fromSlots {A,B},
                    // colored REQUIREMENT_COLOR.
                    if (fromSlots.Count > 0)
                    {
                        color = ArrowContainer.REQUIREMENT_COLOR;
                    }
                }
                // This is the fallback. ownerSlot may be null, and the Where filter below then
                // drops it, which leaves an empty arrow set.
                if (fromSlots.Count == 0)
                {
                    fromSlots.Add(ownerSlot);
                }
                arrowContainer.SetArrows(
                    fromSlots
                    .Where(s => s != null)
                    .Select(slot => new ArrowData(slot, this.bubble)),
                    color
                );
            }
        }

        public override Formation.FormationAbilityArrowsLayer GetArrowLayer()
        {
            return Formation.FormationAbilityArrowsLayer.Formation;
        }
    }
}
