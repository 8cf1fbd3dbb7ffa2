/*
 * Plays a staggered opening animation for a batch of identical chests and reports progress through
 * callbacks. Init records the chest type and count, then preloads the chest graphic; readyCallback
 * fires once it is loaded, immediately if it was already cached. Start launches one chest and
 * re-arms a timer every .2 until the count runs out, so an amount of 3 launches chests at 0, .2
 * and .4. Chest objects are pooled and reused across runs, Update forwards time only to chests in
 * use, and OnComplete fires after the last one finishes.
 */
using System;
using System.Collections.Generic;
using UnityGameEngine.Display;
using CrusadersGame.Defs;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.MultiChest
{
    public class MultiChestSpinAnimation : Drawable
    {
        protected ChestTypeDef chestDef;
        /// <summary>
        /// Pool of chest animations; an entry is free for reuse when its InUse flag is false.
        /// </summary>
        protected List<ChestFlyAnimation> chests = new List<ChestFlyAnimation>();
        public Action OnGlow;

        private Drawable chestGraphic = new Drawable();

        public Action OnNewCards;
        public Action OnComplete;

        protected int amount;
        /// <summary>
        /// Counts chests still to finish, separately from amount, which counts chests still to
        /// launch.
        /// </summary>
        protected int toFinish;

        protected Action readyCallback;

        protected SimpleTimer chestTimer;

        public MultiChestSpinAnimation()
            : base()
        {

        }

        public void Init(ChestTypeDef chestDef, int amount, Action readyCallback)
        {
            this.readyCallback = readyCallback;
            this.chestDef = chestDef;
            this.amount = amount;
            this.toFinish = amount;

            GraphicDef chestGraphicDef = GraphicFactory.Instance.GetGraphicDefByID(chestDef.GraphicID);
            // When the graphic is already cached, loading completes synchronously, so the ready
            // callback is invoked directly instead of waiting for the event.
            if (chestGraphicDef.LoadStatus == GraphicDef.LoadState.Loaded)
            {
                chestGraphic.LoadFromGraphicID(chestDef.GraphicID);
                ChestLoaded(chestGraphic);
            }
            else
            {
                // Load the graphic to cache it
                chestGraphic.OnGraphicLoaded += ChestLoaded;
                chestGraphic.LoadFromGraphicID(chestDef.GraphicID);
            }
        }

        /// <summary>
        /// Takes the first idle pooled chest, or creates and pools a new one; callbacks are wired
        /// only at creation, so reused chests keep them, while Init runs on every reuse.
        /// </summary>
        protected ChestFlyAnimation GetChest()
        {
            ChestFlyAnimation chest = null;
            for (int i = 0; i < chests.Count; i++)
                if(!chests[i].InUse)
                {
                    chest = chests[i];
                    break;
                }

            if(chest == null)
            {
                chest = new ChestFlyAnimation(75, 200, 0.7f, 350);
                chests.Add(chest);
                chest.OnComplete = ChestComplete;
                chest.OnOpen = ChestOpen;
                chest.OnGlow = ShowGlow;
            }

            chest.Init(chestDef.GraphicID, chestDef.GraphicID);
            chest.InUse = true;

            return chest;
        }

        protected void ChestLoaded(Drawable g)
        {
            // Unsubscribing keeps a later reload of the graphic from firing readyCallback again;
            // in the cached path nothing was subscribed, and removing an absent delegate does
            // nothing.
            chestGraphic.OnGraphicLoaded -= ChestLoaded;
            if (readyCallback != null)
                readyCallback();
        }

        public void Start()
        {
            DoNewChest();
        }

        protected void DoNewChest()
        {
            ChestFlyAnimation chest = GetChest();

            addChild(chest);

            // With amount 1 a single chest launches and no timer is scheduled.
            this.amount--;

            if(this.amount > 0)
                chestTimer = new SimpleTimer(.2f, DoNewChest, false);
        }

        protected void ChestComplete(ChestFlyAnimation chest)
        {
            // Frees the chest for reuse by GetChest and detaches it from the display.
            chest.InUse = false;
            removeChild(chest);
            toFinish--;

            if (toFinish == 0 && OnComplete != null)
                OnComplete();
        }

        protected void ChestOpen(ChestFlyAnimation chest)
        {
            if (OnNewCards != null)
                OnNewCards();
        }

        protected void ShowGlow(ChestFlyAnimation chest)
        {
            if (OnGlow != null)
                OnGlow();
        }

        public void Update(float timeElapsed)
        {
            for (int i = 0; i < chests.Count; i++)
                if(chests[i].InUse)
                    chests[i].Update(timeElapsed);
        }
    }
}
