/*
 * Spawns, tracks and recycles the distractions of one Area. Flying distractions come from
 * repeating pooled timers, one chain per def ID passed to Init, while background ones are spawned
 * when a container reports a free spot. Every spawned distraction comes from a per-ID pool, joins
 * the active list and fires a spawned event. Its OnComplete callback later returns it to that
 * pool, drops it from the list and fires a removed event. Init can be called again to swap sets:
 * it completes everything active and stops all timers before starting new ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.GameScreen.Background;
using CrusadersGame.Defs;


namespace CrusadersGame.GameScreen.Distractions
{
    public class DistractionController
    {
        protected Area parentArea;

        /// <summary>
        /// Holds every distraction between InitDistraction and OnDistractionCompleted; Update ticks
        /// each entry once per frame.
        /// </summary>
        private List<Distraction> activeDistractions = new List<Distraction>();

        // The list of currently active flying timers
        private List<SimpleTimer> activeFlyingTimers = new List<SimpleTimer>();
        //Pool of Timers used for flying distractions
        private ObjectPool<SimpleTimer> flyingTimerPool = new ObjectPool<SimpleTimer>();

        // Each distraction type has its own pool of distractions. We keep one instance saved in this pool and recycle it when we need to.
        private Dictionary<int, ObjectPoolBase<Distraction>> distractionPools = new Dictionary<int, ObjectPoolBase<Distraction>>();

        public DistractionController(Area parentArea)
        {
            this.parentArea = parentArea;
        }

        public List<Distraction> ActiveDistractions { get { return activeDistractions; } }
        public Area ParentArea { get { return parentArea; } }

        /// <summary>
        /// Any earlier distractions and timers are cleared first, so each def ID ends up with
        /// exactly one spawn timer chain.
        /// </summary>
        public void Init(IEnumerable<BackgroundDef.BackgroundDistractionDef> flyingDistractions)
        {
            //Remove old
            RemoveAllDistractions();
            StopFlyingTimers();

            //Start all flying distractions 
            flyingDistractions.ForEach(def => StartFlyingDistractionTimer(def.Distraction_ID));
        }

        /// <summary>
        /// Complete runs the distraction's OnComplete, which by default removes it from
        /// activeDistractions, so the list is copied first to avoid changing it while it is being
        /// iterated.
        /// </summary>
        private void RemoveAllDistractions()
        {
            //Complete all distractions without errors for modification of list.
            List<Distraction> distractionsCopy = new List<Distraction>();
            activeDistractions.ForEach(dist => distractionsCopy.Add(dist));
            distractionsCopy.ForEach(dist => dist.Complete());
            distractionsCopy.Clear();
        }

        public void ClickFirstDistraction()
        {
            if(this.activeDistractions.Count > 0){
                    // Taking the oldest active distraction and routing it through ClickMe makes it
                    // behave as though it had been clicked.
                    var dist = this.activeDistractions.First();
                    if(dist != null){
                    dist.ClickMe();
                }
            }
        }

        #region Flying Distractions

        public void StartFlyingDistractionTimer(int distraction_ID)
        {
            var spawnTimer = flyingTimerPool.GetNextObject();
            var def = CrusadersGameDataSet.Instance.GetDistractionDefByID(distraction_ID);
            // The closure captures spawnTimer so OnTimerDone can hand that same instance back to
            // the pool.
            spawnTimer.Start(def.GetNextSpawnTime(), delegate(){OnTimerDone(spawnTimer, distraction_ID);});
            activeFlyingTimers.Add(spawnTimer);
        }

        private void OnTimerDone(SimpleTimer timer, int distraction_ID)
        {
            timer.Stop();
            // The timer is stopped and returned before a new one is requested, so the pool can
            // hand the same instance straight back for the next spawn.
            activeFlyingTimers.Remove(timer);
            flyingTimerPool.ReturnObject(timer);

            // The next timer is started before this spawn, so the chain for this ID continues
            // until StopFlyingTimers breaks it.
            StartFlyingDistractionTimer(distraction_ID);
            InitDistraction(distraction_ID);
        }

        #endregion

        private void StopFlyingTimers()
        {
            activeFlyingTimers.ForEach(timer => {timer.Stop(); flyingTimerPool.ReturnObject(timer);});
            activeFlyingTimers.Clear();
        }

        public void DistractionSpotAvailable(BackgroundDistractionContainer container)
        {
            // The container is assumed to hold a distraction def; reading Value on an empty one
            // would throw.
            var distrID = container.distraction.Value.Distraction_ID;
            var def = CrusadersGameDataSet.Instance.GetDistractionDefByID(distrID);

            if(!def.ShouldSpawn()){
                return;
            }

            // The cast relies on the def being of Background type, which
            // AddDistractionPoolToDictionary maps to StaticDistraction. This callback replaces the
            // default one so that completing also unhooks the container's OnScreenExit.
            var distr = (StaticDistraction)InitDistraction(distrID, OnComplete: delegate(Distraction dist) {
                OnDistractionCompleted(dist, distrID);
                container.OnScreenExit = null;
            });

            container.OnScreenExit = distr.OnScreenExit;

            // Move to the new container
            distr.Graphic.RemoveFromParent();
            container.addChild(distr.Graphic);
        }

        private void AddDistractionPoolToDictionary(int id)
        {
            // Pools are created lazily, one per def ID, on the first spawn of that ID.
            if (distractionPools.ContainsKey(id)) return;

            var def = CrusadersGameDataSet.Instance.GetDistractionDefByID(id);

            // Type selection: a Flying def with a ground path gives GroundDistraction and one with
            // a bird path gives FlyingDistraction, while a Background def gives StaticDistraction.
            // Any other combination falls back to the base Distraction.
            var type = typeof(Distraction); //Default Distraction

            if(def.Type == DistractionDef.DistractionType.Flying)
            {
                var pathType = def.AdditionalProperties.Path;

                if(pathType == DistractionDef.Properties.PathType.RegularGround ||
                pathType == DistractionDef.Properties.PathType.FastGround)
                {
                    type = typeof(GroundDistraction);
                }
                else if(pathType == DistractionDef.Properties.PathType.RegularBird ||
                pathType == DistractionDef.Properties.PathType.FastBird)
                {
                    type = typeof(FlyingDistraction);
                }
            }
            else if(def.Type == DistractionDef.DistractionType.Background)
            {
                type = typeof(StaticDistraction);
            }

            var newPool = new ObjectPoolBaseType<Distraction>(type);

            distractionPools.Add(id, newPool);
        }

        private Distraction InitDistraction(int id, Action<Distraction> OnComplete = null)
        {
            AddDistractionPoolToDictionary(id);

            var newDistraction = distractionPools[id].GetNextObject();

            //parameter is not null if it is set
            OnComplete = OnComplete ?? delegate(Distraction dist) {OnDistractionCompleted(dist, id);};
            newDistraction.Init(parentArea, id, OnComplete);
            activeDistractions.Add(newDistraction);

            //added distraction event
            parentArea.GameController.ActiveCampaignData.EventDispatcher.FireDistractionSpawned(newDistraction);

            return newDistraction;
        }

        private void OnDistractionCompleted(Distraction dist, int id)
        {
            // The pool is looked up by the same ID used to create the instance, so the instance
            // always goes back to the pool it came from.
            distractionPools[id].ReturnObject(dist);
            activeDistractions.Remove(dist);

            //remove distraction event
            parentArea.GameController.ActiveCampaignData.EventDispatcher.FireDistractionRemoved(dist);
        }

        #region Update

        public void Update(float timeElapsed)
        {
            // Admin shortcut: the first flying timer's callback is read, the timer stopped, and
            // the callback run at once, so that distraction spawns now and OnTimerDone starts a
            // fresh timer for it.
            if (GameSettings.ADMIN && Input.GetKeyDown(KeyCode.PageDown))
            {
                if (activeFlyingTimers.Count > 0 && activeFlyingTimers[0] != null)
                {
                    var onFinish = activeFlyingTimers[0].OnFinish;
                    activeFlyingTimers[0].Stop();
                    onFinish();
                }
            }

            activeDistractions.ForEach(dist => dist.Update(timeElapsed));
        }

        #endregion
    }
}
