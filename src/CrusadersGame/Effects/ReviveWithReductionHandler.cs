/*
 * Revives the hero in one formation slot a limited number of times per area. A hero-pre-killed
 * listener at priority 100 checks whether the dying hero is the slot's hero and fewer than limit
 * revives have happened. If so, it restores full health, counts the revive, refreshes display
 * values and the effect description, and plays a smoke animation. Moving to a new area resets the
 * count.
 */
using UnityEngine;
using CrusadersGame.GameScreen;
using UnityGameEngine.Core;
using UnityGameEngine.Display;

namespace CrusadersGame.Effects
{
    public class ReviveWithReductionHandler : ActiveEffectKeyHandler
    {
        public static readonly int ReviveWithReductionPriority = 100;

        int numDeaths;
        int limit;
        EffectKey effectKey;
        FormationSlot target;

        /// <summary>
        /// The revives used in the current area, read through this property.
        /// </summary>
        public int NumDeaths { get { return numDeaths; } }

        public void Init(EffectKey effectKey, FormationSlot target, int limit)
        {
            this.effectKey = effectKey;
            this.target = target;
            this.limit = limit;
        }

        protected override void AddEffect()
        {
            // Counting starts from zero each time the effect is added.
            numDeaths = 0;
            controller.ActiveCampaignData.EventDispatcher.AddHeroPreKilledListener(ReviveWithReductionPriority,HeroKilled);
            controller.ActiveCampaignData.EventDispatcher.AreaChanged += AreaChanged;
        }

        protected override void RemoveEffect()
        {
            controller.ActiveCampaignData.EventDispatcher.RemoveHeroPreKilledListener(ReviveWithReductionPriority, HeroKilled);
            controller.ActiveCampaignData.EventDispatcher.AreaChanged -= AreaChanged;
        }

        void AreaChanged(ActiveCampaignData e, AreaLevel newArea, bool wasUserAction)
        {
            numDeaths = 0;
            // The description is refreshed along with the reset, since the count has changed.
            controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode .Default,false);
            effectKey.ParentEffect.FireDescriptionUpdated();
        }

        void HeroKilled(ActiveCampaignData e, Hero hero, bool canRevive)
        {
            // With limit 2, the first two deaths in an area are revived and the third is not. A
            // limit of 0 or less never revives.
            if (target.HasHero && target.GetHero() == hero && numDeaths < limit)
            {
                numDeaths++;
                hero.SetHealth(hero.MaxHealth);//set to max health NOT max health if alive
                controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default,false);
                effectKey.ParentEffect.FireDescriptionUpdated();

                // Each revive creates its own smoke drawable, placed just above the slot's base
                // position, and removes it when the animation ends.
                Drawable smoke = new Drawable("EffectSmoke");
                smoke.StopAtEnd = true;
                smoke.AnimationCompleted += SmokeComplete;
                smoke.X = target.SlotBasePosition.x;
                smoke.Y = target.SlotBasePosition.y + 1;
                smoke.gotoAndPlay(1, Drawable.PlayMode.Forwards);
                controller.GameScreen.CharacterLayer.addChild(smoke);

                target.DoLevelUpFlare();
            }
        }

        void SmokeComplete(Drawable smoke)
        {
            smoke.RemoveFromParent();
        }
    }
}
