using System;
using System.Collections.Generic;
using UnityEngine;

using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

using CrusadersGame.Defs;
using CrusadersGame.Effects;

namespace CrusadersGame.GameScreen.Distractions
{
    /// <summary> The user can interact with this by clicking on it. The distraction can be a flying object, or it can just be in the background. </summary>
    public class Distraction
    {
        #region Static

        /// <summary> The pool of time instances for activating the monsters from the distrations. </summary>
        private static ObjectPool<SimpleTimer> timers = new ObjectPool<SimpleTimer>();
        #endregion


        #region Public Members

        /// <summary> The base graphic for the distraction. </summary>
        public Drawable Graphic;


        /// <summary> What is the function that should be called when the distraction is completed </summary>
        public Action<Distraction> OnComplete;


        /// <summary> The distraction def that specifies information about how this distraction will act </summary>
        public DistractionDef Def;
        #endregion

        #region Properties

        /// <summary> Whether or not the distraction is currently active </summary>
        public bool Active { get { return this.active; } }
        #endregion


        #region Protected Members

        /// <summary> The area that is the parent for this distraction. </summary>
        protected Area parentArea;

        /// <summary> The position of the distraction </summary>
        protected Vector2 position = new Vector2();


        /// <summary> The current speed and gold dictator of the distraction. </summary>
        public double SpeedAndGoldDictator;
        #endregion


        #region Private Memebers

        /// <summary> Whether or not the distraction is currently active </summary>
        protected bool active;

        /// <summary> Whether or not the distraction is in debug mode </summary>
        private bool debug;


        /// <summary> Drawable for the main graphics of the flying distraction </summary>
        public Drawable MainGraphic = new Drawable();
        #endregion



        public Distraction(){
            this.Graphic = new Drawable();
            this.Graphic.SetGameObjectName("Distraction");
        }


        /// <summary> Simulate a click on the distrations.
        /// <para> Used mostly for the tutorial. </para> </summary>
        public bool SimulateClick()
        {
            // Only the two subclasses below respond; a base Distraction or a GroundDistraction
            // returns false and nothing happens.
            if(this is FlyingDistraction)
            {
                var fd = this as FlyingDistraction;
                // With the static type FlyingDistraction, this call binds to that class's own
                // SimulateClick rather than back to this method.
                fd.SimulateClick();
                return true;
            }
            else if(this is StaticDistraction)
            {
                var sd = this as StaticDistraction;
                sd.SimulateClick();
                return true;
            }

            return false;
        }

        #region Virtual Methods


        /// <summary>
        /// Instances are pooled, so this runs on every reuse. It must reset whatever state a
        /// previous use left behind, and Active becomes true only here.
        /// </summary>
        public virtual void Init(Area parentArea, int distraction_ID, Action<Distraction> OnComplete){
            this.OnComplete = OnComplete;
            this.parentArea = parentArea;

            this.Def = CrusadersGameDataSet.Instance.GetDistractionDefByID(distraction_ID);

            this.active = true;
        }

        /// <summary>
        /// The base update only does anything in debug mode. It dims the graphic while it is over
        /// the formation.
        /// </summary>
        public virtual void Update(float timeElapsed){
            if(debug)
            {
                var CurrentGobGrandPallet = Graphic.Parent;

                //Accumulate Grandparent pallet positions up to the root node
                float x = Graphic.X;
                // Adds up X offsets until reaching the parent of the goober layer. If the chain
                // ends first, Alpha is left unchanged.
                while (parentArea.GameController.GooberManager.GooberLayer.Parent != CurrentGobGrandPallet)
                {
                    x += CurrentGobGrandPallet.X;
                    if (CurrentGobGrandPallet.Parent != null)
                    {
                        CurrentGobGrandPallet = CurrentGobGrandPallet.Parent;
                    }
                    else
                    {
                        //this is some shoddy uninitialized object
                        return;
                    }
                }

                Rect box = parentArea.GameController.Formation.FormationBounds;
                if (x < box.x + GamePlayAreaRect.DEFAULT_FORMATION_WIDTH)
                {
                    Graphic.Alpha =  0.5f;
                }
                else
                {
                    Graphic.Alpha =  1f;
                }
            }
        }

        /// <summary>
        /// The controller's callback returns this object to its pool and removes it from the active
        /// list, so it should not be touched after this call.
        /// </summary>
        public virtual void Complete()
        {
            if(this.OnComplete != null){
                this.OnComplete(this);
            }
        }

        #endregion



        #region Public Management

        /// <summary> Drops a reward based on the distraction def. </summary>
        public void DropReward(Drawable graphic, double rand = -1)
        {
            // The reward spawns in the coordinate space of the goober layer's parent. For example,
            // a graphic at X 10 inside a container at X 300, whose own parent is that space, drops
            // at X 310.
            var pos = new Vector2();
            var CurrentGobGrandPallet = graphic.Parent;

            //Accumulate Grandparent pallet positions up to the root node
            pos.x = graphic.X;
            pos.y = graphic.Y;
            while (parentArea.GameController.GooberManager.GooberLayer.Parent != CurrentGobGrandPallet)
            {
                pos.x += CurrentGobGrandPallet.X;
                pos.y += CurrentGobGrandPallet.Y;
                if (CurrentGobGrandPallet.Parent != null)
                {
                    CurrentGobGrandPallet = CurrentGobGrandPallet.Parent;
                }
                else
                {
                    //this is some shoddy uninitialized object
                    return;
                }
            }

            // One reward is chosen from the def. Any type other than gold or monster drops nothing
            // but still clears Active.
            var reward = Def.GetReward();
            if(reward.RewardType == DistractionDef.Reward.Type.Gold)
            {
                DropGoldReward(reward, pos.x, pos.y, rand);
            }
            else if(reward.RewardType == DistractionDef.Reward.Type.Monster)
            {
                DropMonsterReward(reward, pos.x, pos.y, rand);
            }

            active = false;
        }

        private void DropGoldReward(DistractionDef.Reward reward, float xOffset, float yOffset, double rand = -1)
        {
            // A negative rand means "draw a new one". The same value drives both the gold rate and
            // the goober count, so the two are correlated.
            rand = rand < 0 ? Utils.RandomDouble() : rand;

            double goldPerHour = parentArea.GameController.ActiveCampaignData.CalculateIdleGoldRate(1, true);

            double reward_rate = reward.GetRandomDouble(rand);

            // For example, 1000 gold per hour × a rate of 0.05 gives 50 gold.
            var finalReward = goldPerHour * reward_rate;

            // Gold dropped beyond the right edge of the play area is flagged so the goobers head
            // for the portal on that side.
            bool PortalOnRight = xOffset > parentArea.GameController.PlayAreaRect.PlayAreaRight;

            // The multiplier combines multiplicatively from 1, so bonus goobers appear only when
            // some effect raises it above 1.
            double bonus_rate = parentArea.EffectKeys.GetEffectKeyValue("distraction_gold_mult", null, 1d, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(parentArea.GameController, false, true, true, false, true, null), null);
            var bonus = 0.0;
            if(bonus_rate > 1){
                // The bonus is added on top of the base drop and is split over 2 goobers. For
                // example, a base of 50 at ×1.5 adds 25, so 75 drops in total.
                bonus = System.Math.Ceiling((double)(finalReward * (bonus_rate - 1)));
                parentArea.GameController.GooberManager.AddGoldGoobers(bonus, (int)xOffset, (int)yOffset, 2, 25, 70, 0.0f, true, PortalOnRight);
            }

            // Rounds up, so any positive reward drops at least 1 gold (0.2 becomes 1).
            finalReward = System.Math.Ceiling((double)finalReward);

            var numGoobers = reward.GetRandomGooberAmount(rand);
            parentArea.GameController.GooberManager.AddGoldGoobers(finalReward, (int)xOffset, (int)yOffset, numGoobers, 25, 70, 0.0f, false, PortalOnRight);
        }

        private void DropMonsterReward(DistractionDef.Reward reward, float xOffset, float yOffset, double rand = -1)
        {
            //If the distraciton is in the formation/boss there shouldn't be any monster reward.     
            var formationBounds = parentArea.GameController.Formation.FormationBounds;
            // This counts as near when within the formation width plus 100 px of the formation's
            // left edge. It uses the same bound as the debug dimming, with an extra margin.
            var distractionIsNearFormation = xOffset < formationBounds.x + GamePlayAreaRect.DEFAULT_FORMATION_WIDTH + 100;

            bool isBossFight = parentArea.AreaLevel.IsBossArea && !parentArea.AreaLevel.IsComplete;

            // Here the monster reward is swapped for one of the def's gold rewards. If the def has
            // no gold reward, nothing drops.
            if(distractionIsNearFormation || isBossFight)
            {
                //Spawn As Much Gold As Possible
                var goldRewards = new List<DistractionDef.Reward>();
                foreach(var r in Def.Rewards)
                {
                    if(r.RewardType == DistractionDef.Reward.Type.Gold)
                    {
                        goldRewards.Add(r);
                    }
                }

                if(goldRewards.Count > 0){
                    DropGoldReward(DistractionDef.GetReward(goldRewards), xOffset, yOffset, rand);
                }

                return;
            }

            // A result of 0 spawns no monsters.
            var numDrops = reward.GetRandomInt(rand);

            for (int i = 0; i < numDrops; i++)
            {
                MonsterDef mon;
                if (reward.Monster_IDs.Count == 0)
                {
                    // With no listed IDs, the monster comes from the area's standard waves.
                    mon = parentArea.StandardMonsterWaves.GetRandomMonster();
                }
                else
                {   
                    var monsterIndex = Utils.GetRandom(0, reward.Monster_IDs.Count); //Select a random monster from a random array
                    var monsterID = reward.Monster_IDs[monsterIndex];//Get the def id of the random monster
                    var monsterDef = CrusadersGameDataSet.Instance.GetMonsterDefByID(monsterID);

                    // An unknown ID ends the whole loop. Drops scheduled in earlier iterations
                    // still spawn.
                    if(monsterDef == null){
                        Debug.Log("Monster from distraction is not available. ID: " + monsterID);
                        return;                        
                    }

                    mon = parentArea.AreaLevel.CreateMonsterDef(monsterID);
                }

                // Spawns are staggered 0.5 s apart: drop 0 at once, drop 2 after 1 s. Each pooled
                // timer is handed back from inside its own callback.
                var timer = timers.GetNextObject();
                timer.Start(0.5f * i, delegate(){
                    // The mon and timer variables are declared inside the loop, so each delegate
                    // captures its own pair.
                    this.SpawnMonster(
                                mon, 
                                (int)xOffset, 
                                (int)yOffset, 
                                (int)xOffset + Utils.GetRandom(-50, 50),
                                (int)yOffset + Utils.GetRandom(50, 150));

                    timers.ReturnObject(timer);
                });
            }
        }

        private void SpawnMonster(MonsterDef def, int origX, int origY, int targetX, int targetY)
        {
            Monster mon;

            // Can return null, in which case nothing is spawned or scheduled.
            mon = parentArea.ActivateMonster(def, null, origX, origY, true);

            if(mon != null)
            {
                mon.DoneTransitioning();

                // The monster walks to a point within ±50 px horizontally and 50–150 px in Y of
                // the drop point. After 0.75 s it walks to X -100, past the left edge.
                mon.SetTarget(targetX, targetY, 350f, "walk");

                var leaveTimer = timers.GetNextObject();

                leaveTimer.Start(0.75f, delegate(){
                    mon.SetTarget(-100, targetY, null, "walk");                    
                    timers.ReturnObject(leaveTimer);
                });
            }
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Runs the click handler with no drawable. The base handler does nothing, so only
        /// subclasses react.
        /// </summary>
        public void ClickMe()
        {
            this.OnMouseClick(null);
        }
        #endregion



        #region Private Methods

        /// <summary> What happens when the graphic is clicked. </summary>
        protected virtual void OnMouseClick(Drawable d)
        {
        }
        #endregion
    }
}
