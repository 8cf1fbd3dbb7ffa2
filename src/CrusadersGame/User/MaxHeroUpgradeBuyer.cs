/*
 * Buys the upgrades of heroes that are seated, owned and purchasable, cheapest first, leaving out
 * world-reset upgrades. Start gathers the candidates, sorts them by final cost, shows a loading
 * box and registers Update with the frame manager. Update buys from the front of the list within a
 * time budget per frame, and Done runs once the list is empty. The event dispatcher is off from
 * Start until Done, which turns it back on, refreshes display values and gold, and then fires one
 * hero-changed event for each hero that got an upgrade.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using System;
using System.Collections.Generic;
using UnityGameEngine.Core;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;

namespace CrusadersGame.User
{
    public class MaxHeroUpgradeBuyer
    {
        private CrusadersGameController controller;
        private ActiveCampaignData activeCampaignData;

        protected Dictionary<int, bool> wasPurchased;

        protected List<UpgradeDef> upgrades;
        /// <summary>
        /// Heroes that got at least one upgrade; being a set, each fires a single hero-changed
        /// event in Done, however many upgrades it received.
        /// </summary>
        private HashSet<Hero> updatedHeroes = new HashSet<Hero>();
        protected bool running;

        public Action OnComplete;

        protected LoadingTextBox processingBox;

        //Different computers have different waits and sub-frame update speeds.  This targets our loop to either run for a max period of time, or be as long as it can given the specified frame limit.
        //We aim for 1/15th of a second.
        public const float MAXFRAMETIME = 1000f / 15;

        public bool IsRunning
        {
            get { return this.running; }
        }

        public void Start(CrusadersGameController controller)
        {
            // Calls made during a run are ignored, so the candidate list is not rebuilt
            // mid-purchase.
            if (this.running)
                return;

            this.controller = controller;
            activeCampaignData = controller.ActiveCampaignData;
            activeCampaignData.EventDispatcher.Active = false;
            this.processingBox = null;
            this.running = true;

            this.wasPurchased = new Dictionary<int, bool>();
            this.upgrades = new List<UpgradeDef>();

            var heroes = activeCampaignData.HeroHandler.Heroes;

            foreach (var hero in heroes)
            {
                if (hero.InSeat && hero.Owned && activeCampaignData.HeroHandler.CanPurchaseHero(hero.Def.ID))
                {
                    var hUpgrades = CrusadersGameDataSet.GetUpgradesByHero(hero.Def.ID);

                    foreach (var upgrade in hUpgrades)
                    {
                        // Upgrades flagged IsWorldReset are skipped, as are any the hero can't
                        // purchase at Start.
                        if ((hero.CanPurchaseUpgrade(upgrade.ID))&& (!upgrade.IsWorldReset))
                        {
                            this.upgrades.Add(upgrade);
                        }
                    }
                }
            }

            if (this.upgrades.Count > 0)
            {
                string processingText = CrusadersGameDataSet.Instance.GetTextDefineByKey("buy_max_upgrades_computing");
                processingBox = DialogManager.Instance.ShowLoadingTextBox(processingText);

                //Sort by cheapest first, generally this should be strict in the beginning, but it helps
                //smooth some stuff out along the way.
                this.upgrades.Sort(
                    delegate(UpgradeDef a, UpgradeDef b)
                    {
                        // Both costs are worked out from the campaign data on every comparison;
                        // nothing is cached.
                        var costA = a.GetFinalCost(activeCampaignData);
                        var costB = b.GetFinalCost(activeCampaignData);
                        return (costA > costB ? 1 : (costA < costB ? -1 : 0));
                    }
                ); 

                EnterFrameManager.Instance.Add(this, this.Update);
            }
            else
            {
                // An empty candidate list finishes at once, still re-enabling events and calling
                // OnComplete.
                this.Done();
            }
        }

        public void Update(float timeElapsed)
        {
            long startTime = Utils.GetTimer();
            long timeSinceStart = 0;


            while (this.upgrades.Count > 0 && timeSinceStart < MAXFRAMETIME)
            {
                var upgrade = this.upgrades[0];
                this.upgrades.Remove(upgrade);

                // The final cost is evaluated again at purchase time, so it reflects purchases
                // made earlier in the run; an unaffordable upgrade is dropped and never retried.
                if (upgrade.GetFinalCost(activeCampaignData) <= activeCampaignData.Gold)
                {
                    var hero = activeCampaignData.HeroHandler.GetHeroByID(upgrade.HeroID);                    
                    hero.PurchaseUpgrade(upgrade.ID, controller);
                    this.updatedHeroes.Add(hero);
                    this.wasPurchased[upgrade.ID] = true;
                }
                // The timer is checked after each item, so the loop yields once MAXFRAMETIME has
                // passed and the rest waits for the next Update.
                timeSinceStart = Utils.GetTimer() - startTime;
            }

            if (this.upgrades.Count == 0)
            {
                this.Done();
            }
        }

        protected void Done()
        {
            EnterFrameManager.Instance.Remove(this);
            // Events are switched back on before the refreshes and hero-changed events below, so
            // those are dispatched.
            activeCampaignData.EventDispatcher.Active = true;

            activeCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default);
            activeCampaignData.UpdateGoldWithEvents();

            foreach (var hero in this.updatedHeroes)
            {
                activeCampaignData.EventDispatcher.FireHeroChanged(hero);
            }

            this.running = false;

            if (this.processingBox != null)
                this.processingBox.Hide();

            if (this.OnComplete != null)
                this.OnComplete();
        }
    }
}
