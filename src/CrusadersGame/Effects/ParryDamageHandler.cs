/*
 * Keeps a timed parry window for one formation slot. When a monster starts attacking the slot,
 * AddTime lengthens the window by addTime. Update runs through EnterFrameManager and counts the
 * window down, and ParryActive is true while it lasts. With a MaxTimeInfo, a window that stays
 * open for MaxTime seconds in total is closed and a Cooldown starts, during which AddTime refuses
 * time. A change of hero in the slot resets every timer, and Init must come before AddEffect.
 */
using UnityEngine;
using CrusadersGame.GameScreen;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;

namespace CrusadersGame.Effects
{
    public class ParryDamageHandler : ActiveEffectKeyHandler
    {
        /// <summary>
        /// Caps one continuous window at MaxTime seconds of running time, then blocks new time for
        /// Cooldown seconds.
        /// </summary>
        public class MaxTimeInfo
        {
            public float MaxTime;
            public float Cooldown;
        }

        private MaxTimeInfo maxTime;
        /// <summary>
        /// Seconds left in the open window. Null means there is no window, which is the state
        /// ParryActive tests.
        /// </summary>
        private float? currentTime;
        private float? cooldown;
        private float? totalRunningTime;

        private FormationSlot target;
        private Hero currentHero;
        float addTime;

        public bool ParryActive
        {
            get { return currentTime != null; }
        }

        /// <summary>
        /// Leaving maxTime null means windows are never capped and no cooldown ever starts.
        /// </summary>
        public void Init( FormationSlot target, float addTime, MaxTimeInfo maxTime = null)
        {
            Clear();
            this.addTime = addTime;
            this.maxTime = maxTime;
            this.target = target;
        }

        protected override void AddEffect()
        {
            Clear();
            EnterFrameManager.Instance.Add(this, Update);
            target.OnSlotHeroChange += SlotHeroChanged;
            target.OnAttackingMonstersChanged += AttackingMonstersChanged;
            target.AddParry(this);
            // Called once directly so that currentHero takes the hero already in the slot, because
            // Clear just set it to null.
            SlotHeroChanged(target);
        }

        protected override void RemoveEffect()
        {
            EnterFrameManager.Instance.Remove(this);
            target.OnSlotHeroChange -= SlotHeroChanged;
            target.OnAttackingMonstersChanged -= AttackingMonstersChanged;
            target.RemoveParry(this);
            // Nulled only after unsubscribing, because the unsubscribe calls above still need the
            // slot.
            target = null;
            Clear();
        }

        void SlotHeroChanged(FormationSlot t)
        {
            if (target.GetHero() != currentHero)
            {
                currentHero = target.GetHero();
                ClearTime();
            }
        }

        void AttackingMonstersChanged(FormationSlot t, FormationSlot.AttackingMonsterChangeType type)
        {
            if (type == FormationSlot.AttackingMonsterChangeType.MonsterStartedAttacking)
            {
                AddTime(addTime);
            }
        }

        void Clear()
        {
            currentHero = null;
            ClearTime();
        }

        void ClearTime()
        {
            currentTime = null;
            cooldown = null;
            totalRunningTime = null;
        }

        /// <summary>
        /// Returns false and adds nothing while on cooldown. Opening a fresh window restarts
        /// totalRunningTime at zero, so the cap counts from the first add. For example, with
        /// addTime 2, MaxTime 5 and Cooldown 3, repeated attacks keep the window open until it has
        /// run 5 s, then adds are refused for 3 s.
        /// </summary>
        public bool AddTime(float time)
        {
            if (cooldown != null)
                return false;
            if (currentTime == null)
            {
                totalRunningTime = 0;
                currentTime = 0;
            }
            currentTime += time;
            return true;
        }

        void Update(float timeElapsed)
        {
            if (cooldown != null)
            {
                cooldown -= timeElapsed;
                if (cooldown <= 0)
                {
                    cooldown = null;
                }
            }
            if (currentTime != null)
            {
                currentTime -= timeElapsed;
                if (currentTime <= 0)
                {
                    // A window that runs out on its own leaves totalRunningTime unchanged; AddTime
                    // resets it when the next window opens.
                    currentTime = null;
                }
                else
                {
                    totalRunningTime += timeElapsed;
                    if (maxTime != null && totalRunningTime >= maxTime.MaxTime)
                    {
                        currentTime = null;
                        totalRunningTime = null;
                        // The cooldown starts counting down on the next frame, because its branch
                        // above has already run this frame.
                        cooldown = maxTime.Cooldown;
                    }
                }
            }
        }
    }
}
