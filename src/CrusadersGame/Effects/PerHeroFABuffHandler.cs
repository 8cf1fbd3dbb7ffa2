/*
 * Multiplies the output of one formation ability, picked by upgrade ID, for one hero only. While
 * the handler is active it watches formation abilities being activated and deactivated. When the
 * matching ability's Effect is live, the handler attaches CalculateEffectBonus to it as an
 * additional calculation. That calculation scales amounts whose effect key targets targetHero.
 * Init must run before AddEffect, because AddEffect looks up the ability by upgradeId.
 */
using UnityEngine;
using UnityGameEngine.Display;
using CrusadersGame.Defs;
using UnityGameEngine;
using CrusadersGame.GameScreen;
using UnityGameEngine.Core;
using CrusadersGame.GameUtils;

namespace CrusadersGame.Effects
{
    public class PerHeroFABuffHandler : ActiveEffectKeyHandler
    {
        int upgradeId;
        double buffAmount;
        Effect target;
        Hero targetHero;

        public void Init(int upgradeId, double buffAmount, Hero targetHero)
        {
            this.upgradeId = upgradeId;
            this.buffAmount = buffAmount;
            this.targetHero = targetHero;
        }

        protected override void AddEffect()
        {
            // Picks up an ability that was already active before this handler was added, since no
            // activation event would arrive for it.
            Effect activeFormationAbilityEffect = controller.UserData.HeroHandler.GetActiveUpgradeEffect(upgradeId);
            if (activeFormationAbilityEffect != null)
                SetEffect(activeFormationAbilityEffect);

            controller.ActiveCampaignData.EventDispatcher.FormationAbilityActivated += FormationAbilityActivated;
            controller.ActiveCampaignData.EventDispatcher.FormationAbilityDeactivated += FormationAbilityDeactivated;
        }

        void FormationAbilityActivated(ActiveCampaignData e, Effect effect)
        {
            // Only effects whose source resolves to an UpgradeDef with the configured ID are
            // attached.
            var upgradeDef = (effect.Source as ICrusadersObject).GetThisAs<UpgradeDef>();
            if (upgradeDef != null && upgradeDef.ID == upgradeId)
                SetEffect(effect);
        }

        void FormationAbilityDeactivated(ActiveCampaignData e, Effect effect)
        {
            // Detaches only when the ability being deactivated is the one currently attached.
            if (effect == target)
                ClearEffect();
        }

        protected override void RemoveEffect()
        {
            ClearEffect();
            controller.ActiveCampaignData.EventDispatcher.FormationAbilityActivated -= FormationAbilityActivated;
            controller.ActiveCampaignData.EventDispatcher.FormationAbilityDeactivated -= FormationAbilityDeactivated;
        }

        /// <summary>
        /// Holds at most one effect. A second SetEffect is ignored until ClearEffect runs, which
        /// prevents attaching the calculation twice.
        /// </summary>
        public void SetEffect(Effect target)
        {
            if (this.target != null)
                return;
            this.target = target;
            target.AddAdditionalCalculation(CalculateEffectBonus);
        }

        double CalculateEffectBonus(EffectKey effect, EffectKeyQueryParams query, IEffectOwner owner, double amount, ActiveCampaignData activeCampaignData)
        {
            var hero = (effect.Target as ICrusadersObject).GetThisAs<Hero>();
            // Adds buffAmount percent. For example, buffAmount 50 with amount 200 gives 200 × 1.5
            // = 300; keys aimed at any other hero pass through unchanged.
            if (hero != null && hero == targetHero)
                amount *= (buffAmount / 100d) + 1d;
            return amount;
        }

        public void ClearEffect()
        {
            if (target != null)
            {
                target.RemoveAdditionalCalculation(CalculateEffectBonus);
                target = null;
            }
        }
    }
}
