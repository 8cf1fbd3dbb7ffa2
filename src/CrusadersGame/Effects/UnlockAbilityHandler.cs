/*
 * Keeps one ability unlocked in the campaign's ability handler while its owner hero is not
 * benched, or at all times when there is no owner. Init has to supply the ability id and owner
 * before the effect is added. AddEffect subscribes to bench and unbench events and checks the
 * state at once. RemoveEffect unsubscribes, locks the ability and resets the flag.
 */
using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
    public class UnlockAbilityHandler : ActiveEffectKeyHandler
    {
        int abilityId;
        Hero owner;
        /// <summary>
        /// Mirrors what was last sent to the ability handler, so CheckStatus calls lock or unlock
        /// only when the state flips, not on every event.
        /// </summary>
        bool unlocked;

        public UnlockAbilityHandler()
        {
        }

        public void Init(int abilityId, Hero owner)
        {
            this.abilityId = abilityId;
            this.owner = owner;
        }

        protected override void AddEffect()
        {
            activeCampaign.EventDispatcher.HeroBenched += HeroBenchedChanged;
            activeCampaign.EventDispatcher.HeroUnbenched += HeroBenchedChanged;
            CheckStatus();
        }

        protected override void RemoveEffect()
        {
            activeCampaign.EventDispatcher.HeroBenched -= HeroBenchedChanged;
            activeCampaign.EventDispatcher.HeroUnbenched -= HeroBenchedChanged;
            // Locks even if the ability was never unlocked, and clearing the flag lets a later
            // AddEffect unlock it again.
            activeCampaign.UserData.AbilityHandler.LockAbility(abilityId);
            unlocked = false;
        }

        /// <summary>
        /// Bench and unbench events both land here, and events for other heroes are ignored.
        /// </summary>
        private void HeroBenchedChanged(ActiveCampaignData e, Hero data)
        {
            if (data == owner)
            {
                CheckStatus();
            }
        }

        private void CheckStatus()
        {
            // A null owner means the ability is always unlocked; an owner going to the bench gives
            // false, which locks the ability if it was unlocked.
            bool newUnlocked = owner == null || !owner.Benched;
            if (newUnlocked != unlocked)
            {
                unlocked = newUnlocked;
                if (unlocked)
                {
                    activeCampaign.UserData.AbilityHandler.UnlockAbility(abilityId);
                }
                else
                {
                    activeCampaign.UserData.AbilityHandler.LockAbility(abilityId);
                }
            }
        }
    }
}
