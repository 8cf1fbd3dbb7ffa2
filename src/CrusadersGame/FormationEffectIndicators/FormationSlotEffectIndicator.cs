/*
 * Abstract base for indicators drawn on a formation slot for one owning effect, which also serves
 * as an arrow endpoint. Init binds the slot and the effect, and Clear unbinds them and resets
 * effect tracking so the object can be reused; subclasses extend both. It records which effect key
 * handlers currently apply through it, plus a flag set from outside, and HasEffects reports
 * whether either still holds. Each indicator owns an EffectIndicatorArrowGenerator bound to itself
 * at construction, whose arrows end at this indicator.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using CrusadersGame.FormationEffectIndicators.FormationArrows;
using CrusadersGame.Defs;

namespace CrusadersGame.FormationEffectIndicators
{
    public abstract class FormationSlotEffectIndicator : Drawable, IArrowEndpoint
    {
        protected FormationSlot slot;
        /// <summary>
        /// The effect that owns this indicator
        /// </summary>
        protected Effect owner;
        public int BubbleIndex;
        protected bool heroStillHasEffects = false;
        protected HashSet<EffectKeyHandler> formationAbilityEffects = new HashSet<EffectKeyHandler>();
        /// <summary>
        /// The generator is bound once in the constructor. It reads Owner and Slot when it
        /// generates, so Init and Clear need not rebind it.
        /// </summary>
        protected EffectIndicatorArrowGenerator arrows = new EffectIndicatorArrowGenerator();

        public FormationSlotEffectIndicator()
        {
            arrows.Init(this);
        }

        public virtual VectorD GetSourceLocationGlobal()
        {
            // Source and target positions are both this indicator's local origin in global
            // coordinates, which is the bubble's center in the box subclass.
            return LocalToGlobal(new VectorD());
        }

        public virtual VectorD GetTargetLocationGlobal()
        {
            return LocalToGlobal(new VectorD());
        }

        public FormationSlot Slot
        {
            get { return slot; }
        }
        public Effect Owner
        {
            get { return owner; }
        }

        public EffectDef.EffectBuffType BuffType
        {
            get
            {
                return owner.Def.BuffType;
            }
        }

        public EffectDef.EffectBuffType GetBuffOrDebuffForTarget()
        {
            // This needs Init first, because owner and slot are null after Clear.
            return owner.GetBuffOrDebuffOn(slot);
        }

        public bool HeroStillHasEffects
        {
            get
            {
                return heroStillHasEffects;
            }
            set
            {
                heroStillHasEffects = value;
            }
        }

        public bool HasEffects
        {
            get
            {
                // The set ignores duplicates, so adding one handler twice and removing it once
                // leaves it untracked.
                return formationAbilityEffects.Count() > 0 || heroStillHasEffects;
            }
        }

        public FormationSlot GetAsSlot()
        {
            return Slot;
        }

        public virtual void Clear()
        {
            formationAbilityEffects.Clear();
            heroStillHasEffects = false;
            owner = null;
            slot = null;
        }

        public virtual void Init(FormationSlot slot, Effect owner)
        {
            this.slot = slot;
            this.owner = owner;
        }

        public void AddFormationAbilityEffect(EffectKeyHandler effect)
        {
            formationAbilityEffects.Add(effect);
        }

        public void RemoveFormationAbilityEffect(EffectKeyHandler effect)
        {
            formationAbilityEffects.Remove(effect);
        }

        public virtual void MoveTo(float x, float y)
        {
            // The base class moves instantly; the box subclass overrides this with the bounce
            // animation.
            X = x;
            Y = y;
        }
    }
}
