/*
 * Draws arrows from a hero's formation slot to every slot that the hero's active formation
 * abilities target. GenerateArrows resolves each effect key handler that has a target against the
 * slot from src.GetArrowsBaseSlot(). It keeps the distinct FormationSlot results that pass
 * ArrowToSlotValid and hands them to the arrow container with a buff or debuff color. UpdateArrows
 * regenerates whenever the base slot differs from the one cached in baseSlot, so that field links
 * the two calls. Init sets the source slot and whether the base slot may itself be a target.
 */
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.FormationEffectIndicators.FormationArrows
{
    public class FormationSlotArrowGenerator : ArrowGenerator
    {
        protected FormationSlot src;
        protected FormationSlot baseSlot;
        protected bool excludeSelf;

        public FormationSlotArrowGenerator()
        {
        }

        public void Init(FormationSlot src, bool excludeSelf)
        {
            Clear();
            this.src = src;
            this.excludeSelf = excludeSelf;
        }

        /// <summary>
        /// Subclasses can override this to filter further. The base rule rejects only the base
        /// slot, and only when excludeSelf is set.
        /// </summary>
        protected virtual bool ArrowToSlotValid(FormationSlot slot)
        {
            if (excludeSelf && slot == baseSlot)
            {
                return false;
            }
            return true;
        }

        public override void GenerateArrows()
        {
            // The base slot is kept in a field so that ArrowToSlotValid and UpdateArrows can
            // compare against it.
            baseSlot = src.GetArrowsBaseSlot();
            // Without a base slot nothing is sent to the container, so any earlier arrows stay as
            // they were.
            if (baseSlot == null)
            {
                return;
            }
            Formation formation = src.ParentFormation;
            // Effects is materialized once because it is enumerated for targets and also counted
            // and scanned for the color.
            var effects = src.GetHero().ActiveFormationAbilities.ToList();
            var targets =
                effects
                .SelectMany(effect =>
                    effect.EffectKeyHandlers
                    .Where(ekh => ekh.EffectKeyParams.Target != null))
                .SelectMany(ekh =>
                    ekh
                    .EffectKeyParams
                    .Target
                    .GetTargets(ekh.Parent, formation.GameController, src.GetHero(), baseSlot.SlotDef, ekh))
                .OfType<FormationSlot>()
                .Distinct();
            // targets is a lazy query. This ToList and the targets.Count() below each enumerate
            // it, so GetTargets runs again each time.
            var slots = targets.Where(ArrowToSlotValid).ToList();
            var arrowData =
                slots
                .Select(slot => new ArrowData(src, slot));
            // Src is wrapped as a single endpoint whenever any target exists, even if
            // ArrowToSlotValid rejected all of them; with no targets it is null.
            var singleEnum = (targets.Count() > 0) ? src.ToSingleEnumerable<IArrowEndpoint>() : null;
            Color color = ArrowContainer.BUFF_COLOR;
            // The color is debuff only when every active ability is a debuff. [Debuff, Debuff]
            // gives debuff, [Debuff, Buff] gives buff, and no abilities gives buff.
            if (effects.Count > 0)
            {
                color = ArrowContainer.DEBUFF_COLOR;
                foreach (Effect effect in effects)
                {
                    if (effect.Def.BuffType != EffectDef.EffectBuffType.Debuff)
                    {
                        color = ArrowContainer.BUFF_COLOR;
                        break;
                    }
                }
            }

            arrowContainer.SetArrows(arrowData, color, singleEnum);
        }

        public override Formation.FormationAbilityArrowsLayer GetArrowLayer()
        {
            return Formation.FormationAbilityArrowsLayer.Formation;
        }

        protected override void UpdateArrows()
        {
            // This is a reference comparison against the slot used in the last GenerateArrows.
            if (src.GetArrowsBaseSlot() != baseSlot)
            {
                RefreshArrows();
            }
        }
    }
}
