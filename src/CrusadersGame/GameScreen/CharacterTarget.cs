/*
 * Lets attacks aimed at a hero in the formation go through the generic Target interface. It reads
 * name, health and position from the character's slot and passes damage to it. After ClearTarget,
 * the target reports an empty name and zero health, and damage misses.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen.Formations.Character;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.GameUtils;

namespace CrusadersGame.GameScreen
{
    public class CharacterTarget : Target
    {
        FormationCharacter targetCharacter;

        public CharacterTarget(FormationCharacter targetCharacter)
        {
            this.targetCharacter = targetCharacter;
            this.UpdatePosition();
        }

        public FormationCharacter TargetCharacter { get { return targetCharacter; } }

        public bool HasRealMonster
        {
            get
            {
                // True as long as a character is set, whether or not its slot holds a hero.
                return targetCharacter != null;
            }
        }

        public override string Name
        {
            get
            {
                if (targetCharacter != null &&
                    targetCharacter.ParentSlot.HasHero)
                {
                    return targetCharacter.ParentSlot.HeroDef.Name;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public override Double Health
        {
            get
            {
                if (targetCharacter != null)
                {
                    return targetCharacter.ParentSlot.GetHero().Health;
                }
                else
                {
                    return 0;
                }
            }
        }

        public override DamageResult Damage(Double amount, int numUniqueHits, IEffectSource source = null)
        {
            if (targetCharacter != null &&
                targetCharacter.ParentSlot.HasHero)
            {
                // Alive state is read before the hit, so Killed is true only for the hit that
                // brings the hero down.
                bool wasAlive = targetCharacter.ParentSlot.GetHero().Alive;

                Hero.HeroDamageType type = Hero.HeroDamageType.Other;

                // A monster source gives melee or ranged damage depending on its def; any other
                // source counts as Other.
                Monster monster = source.GetThisAs<Monster>();
                if (monster != null)
                {
                    type = Hero.HeroDamageType.Melee;
                    if (monster.MonsterDef.IsRanged)
                    {
                        type = Hero.HeroDamageType.Ranged;
                    }
                }

                targetCharacter.ParentSlot.DamageHero(amount, false, source, type);
                return new DamageResult() { Hit = true, Killed = wasAlive && !targetCharacter.ParentSlot.GetHero().Alive, NumUniqueHits = numUniqueHits };
            }

            // A missing character or an empty slot gives a miss with Killed false.
            return new DamageResult() { Hit = false, Killed = false, NumUniqueHits = numUniqueHits };
        }

        /// <summary>
        /// Copies the slot's base position; after ClearTarget, the last copied position is kept.
        /// </summary>
        public override void UpdatePosition()
        {
            if (targetCharacter != null)
            {
                position.x = targetCharacter.ParentSlot.SlotBasePosition.x;
                position.y = targetCharacter.ParentSlot.SlotBasePosition.y;
            }
        }

        /// <summary>
        /// Returns the stored position for any look-ahead time v.
        /// </summary>
        public override UnityEngine.Vector2 EstimatePositionIn(float v)
        {
            if (targetCharacter == null)
            {
                return position;
            }
            return position;
        }

        public void ClearTarget()
        {
            targetCharacter = null;
        }

    }
}
