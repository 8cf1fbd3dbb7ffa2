/*
 * Revives a hero in a watched slot by moving health from the source hero. The handler listens for
 * heroes about to be killed, at priority 100. If the dying hero sits in one of the target slots,
 * the source holds more than the lose fraction of its health, and no wait is pending, the dying
 * hero's health is restored. The source then pays a share of its own health, a smoke animation
 * plays, and an optional wait_time blocks further revives until Update has counted it down.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using CrusadersGame.GameScreen;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using System.Linq;
using CrusadersGame.Defs;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects
{
    public class ReviveWithHealthTransferHandler : ActiveEffectKeyHandler
    {
        public static readonly int ReviveWithReductionPriority = 100;
        public static readonly int HeroStrix = 23;

        float timeLeft;
        double gainHealthPercent = 100d;
        double? waitingTime;
        double loseHealthPercent;
        HashSet<FormationSlot> targets = new HashSet<FormationSlot>();
        Effect effect;
        Hero source;
        bool inited;

        public bool Inited { get { return inited; } }

        /// <summary>
        /// Runs only once; later calls, even after RemoveEffect, keep the first parameters. The
        /// percent values in details are stored as fractions, so lose_percent 25 becomes 0.25.
        /// </summary>
        public void Init(Hero source, Effect effect, Dictionary<string, object> details)
        {
            if (inited)
                return;
            inited = true;
            this.source = source;
            this.effect = effect;
            timeLeft = 0;
            // A missing wait_time leaves waitingTime null, so revives are never spaced out.
            waitingTime = details.ContainsKey("wait_time") ? (double?)SafeRead.Double(details, "wait_time") : null;
            loseHealthPercent = SafeRead.Double(details, "lose_percent") / 100d;
            gainHealthPercent = SafeRead.Double(details, "gain_percent") / 100d;
        }

        public void AddTarget(FormationSlot slot)
        {
            // Slots go into a set, so adding the same slot twice has no effect, and null is
            // ignored.
            if (slot == null)
                return;
            targets.Add(slot);
        }

        public void RemoveTarget(FormationSlot slot)
        {
            targets.Remove(slot);
        }

        protected override void AddEffect()
        {
            EnterFrameManager.Instance.Add(this, Update);
            controller.ActiveCampaignData.EventDispatcher.AddHeroPreKilledListener(ReviveWithReductionPriority, HeroKilled);
        }

        void Update(float timeElapsed)
        {
            if (timeLeft > 0)
            {
                timeLeft = Math.Max(0, timeLeft - timeElapsed);
            }
        }

        protected override void RemoveEffect()
        {
            controller.ActiveCampaignData.EventDispatcher.RemoveHeroPreKilledListener(ReviveWithReductionPriority, HeroKilled);
            EnterFrameManager.Instance.Remove(this);
            // Targets are dropped here and must be added again if the effect is added again.
            targets.Clear();
        }

        void HeroKilled(ActiveCampaignData e, Hero hero, bool canRevive)
        {
            // Only the first target slot currently holding the dying hero is used.
            FormationSlot slot = targets.FirstOrDefault(t => t.HasHero && t.GetHero() == hero);
            // The source must hold strictly more than the lose fraction. For example, 800/1000 =
            // 0.8 is above 0.25, but 250/1000 is not.
            if (slot != null && source.Health / source.MaxHealth > loseHealthPercent && timeLeft <= 0)
            {
                hero.SetHealth(hero.GetMaxHealthIfAlive() *gainHealthPercent);
                // The cost is the lose fraction of the source's maximum health, but never enough
                // to bring the source below 1. For example, with 800 of 1000 and 0.25, it pays
                // min(799, 250) = 250 and is left at 550.
                source.ChangeHealthBy(-Math.Min(source.Health - 1, source.MaxHealth * loseHealthPercent), true);
                controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default, false);

                effect.FireDescriptionUpdated();

                Drawable smoke = new Drawable("EffectSmoke");
                smoke.StopAtEnd = true;
                smoke.AnimationCompleted += SmokeComplete;
                smoke.X = slot.SlotBasePosition.x;
                smoke.Y = slot.SlotBasePosition.y + 1;
                smoke.gotoAndPlay(1, Drawable.PlayMode.Forwards);
                controller.GameScreen.CharacterLayer.addChild(smoke);

                slot.DoLevelUpFlare();
                // Starts the wait that Update counts down to zero.
                if (waitingTime != null)
                    timeLeft = (float)waitingTime;
                if (source.Def.ID == HeroStrix)
                    controller.UserData.StatHandler.StrixRevived = true;
            }
        }

        void SmokeComplete(Drawable smoke)
        {
            // Each smoke drawable removes itself from the character layer once its animation ends.
            smoke.RemoveFromParent();
        }
    }

}
