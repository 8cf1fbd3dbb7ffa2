/*
 * Buys hero levels one at a time, cheapest pending level first, across heroes that are seated,
 * owned and purchasable, until the pending list is empty. Start builds a one-level cost list
 * sorted ascending, shows a loading box and registers Update with the frame manager. Update spends
 * a time-boxed slice of each frame buying from the front of the list and reinserting each bought
 * hero's next cost in order. The campaign event dispatcher stays off from Start until Done, which
 * finalizes the leveled heroes and then sends one round of display and gold updates.
 */
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using System;
using System.Collections.Generic;
using UnityGameEngine.Core;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;

namespace CrusadersGame.User
{
    public class MaxHeroLevelBuyer
    {
        /// <summary>
        /// Records the hero IDs that gained at least one level; only its keys are read, in Done, to
        /// choose which heroes to finalize.
        /// </summary>
        protected Dictionary<int, bool> wasLeveled;
        protected Dictionary<int, Hero> heroesById;
        /// <summary>
        /// Pending one-level purchases, kept sorted by Cost ascending; an entry leaves for good
        /// once it is popped and can't be afforded, or once its hero stops qualifying.
        /// </summary>
        protected List<LevelUpProperties> costs;
        protected bool running;

        public Action OnComplete;

        protected LoadingTextBox processingBox;
        private ActiveCampaignData activeCampaignData;

        //Different computers have different waits and sub-frame update speeds.  This targets our loop to either run for a max period of time, or be as long as it can given the specified frame limit.
        //We aim for 1/15th of a second.
        public const float MAXFRAMETIME = 1000f / 15;

        public bool IsRunning
        {
            get { return this.running; }
        }

        public void Start(ActiveCampaignData activeCampaignData)
        {
            // A second Start during a run is ignored, so the lists below are not rebuilt mid-run.
            if (this.running)
                return;

            this.activeCampaignData = activeCampaignData;
            // Events stay off for the whole run and are turned back on in Done, so the many
            // single-level purchases fire no events one by one.
            activeCampaignData.EventDispatcher.Active = false;
            this.processingBox = null;
            this.running = true;

            this.wasLeveled = new Dictionary<int, bool>();
            this.heroesById = new Dictionary<int, Hero>();
            this.costs = new List<LevelUpProperties>();

            var heroes = activeCampaignData.HeroHandler.Heroes;

            foreach (var hero in heroes)
            {
                if (hero.InSeat && hero.Owned && activeCampaignData.HeroHandler.CanPurchaseHero(hero.Def.ID))
                {
                    this.heroesById[hero.Def.ID] = hero;
                    LevelUpProperties cost = hero.GetLevelUpInformation(1, false, activeCampaignData.Gold);

                    // A hero whose next level can't be bought (NumLevels of zero) never enters the
                    // list.
                    if (cost.NumLevels > 0)
                        this.costs.Add(cost);

                    var cost_2 = hero.FutureLevelCost(1);
                }
            }

            if (this.costs.Count > 0)
            {
                string processingText = CrusadersGameDataSet.Instance.GetTextDefineByKey("max_hero_levels_computing");
                processingBox = DialogManager.Instance.ShowLoadingTextBox(processingText);

                //Sort by cheapest first, generally this should be strict in the beginning, but it helps
                //smooth some stuff out along the way.
                this.costs.Sort(
                    delegate(LevelUpProperties a, LevelUpProperties b)
                    {
                        return (a.Cost > b.Cost ? 1 : (a.Cost < b.Cost ? -1 : 0));
                    }
                ); 

                EnterFrameManager.Instance.Add(this, this.Update);
            }
            else
            {
                // With nothing to buy, Done runs at once, so events are re-enabled and OnComplete
                // still fires.
                this.Done();
            }
        }

        public void Update(float timeElapsed)
        {
            long startTime = Utils.GetTimer();
            long timeSinceStart = 0;

            while (this.costs.Count > 0 && timeSinceStart < MAXFRAMETIME)
            {
                var cost = this.costs[0];
                this.costs.Remove(cost);

                // An unaffordable entry is dropped, not reinserted; because the list is cheapest
                // first and gold is unchanged, every later entry is dropped the same way until the
                // list empties.
                if (cost.Cost <= activeCampaignData.Gold)
                {
                    var hero = cost.Hero;
                    hero.BulkLevelUp(1, false);
                    this.wasLeveled[hero.Def.ID] = true;

                    // The hero's next single level is priced after the purchase, against the
                    // reduced gold.
                    cost = hero.GetLevelUpInformation(1, false, activeCampaignData.Gold);
                    
                    //Reinsert by cost
                    int insert = this.costs.Count;
                    // Finds the first entry strictly dearer than the new cost, so ties go after
                    // existing equal costs; e.g. a cost of 20 into [10, 20, 20, 50] gives index 3,
                    // and a cost above every entry leaves insert at Count, which appends it.
                    for (int i = 0; i < this.costs.Count; i++)
                    {
                        if (cost.Cost < this.costs[i].Cost)
                        {
                            insert = i;
                            break;
                        }
                    }

                    // The hero goes back in only if another level is buyable and it is still below
                    // the campaign's max hero level; capped heroes drop out here.
                    if (cost.NumLevels > 0 && cost.Hero.Level < activeCampaignData.HeroHandler.MaxHeroLevel)
                        this.costs.Insert(insert, cost);
                }
                // The timer is read after each purchase, so a frame stops once MAXFRAMETIME has
                // passed, and the rest carries over to the next Update.
                timeSinceStart = Utils.GetTimer() - startTime;
            }

            if (this.costs.Count == 0)
            {
                this.Done();
            }
        }

        protected void Done()
        {
            EnterFrameManager.Instance.Remove(this);
            activeCampaignData.EventDispatcher.Active = true;

            // Each leveled hero gets FinalizeBulkHeroUpdate and HealHealth(0) once here, rather
            // than after every level.
            foreach (var id in this.wasLeveled.Keys)
            {
                var hero = this.heroesById[id];
                hero.FinalizeBulkHeroUpdate();
                hero.HealHealth(0);
            }

            activeCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default);
            activeCampaignData.UpdateGoldWithEvents();
            this.running = false;

            if (this.processingBox != null)
                this.processingBox.Hide();

            // OnComplete runs after running is cleared and the box is hidden, so a handler can
            // call Start again.
            if (this.OnComplete != null)
                this.OnComplete();
        }
    }
}
